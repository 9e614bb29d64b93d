/*
 * Exercises the settings window and AppSettings persistence end to end. A shared SettingsHost
 * fixture points the config directory at a temporary folder and builds one TrayApp. Each test
 * opens a SettingsForm on a page through WithForm and drives its controls by invoking their
 * protected handlers through reflection. It then checks both the live AppSettings.Current and a
 * fresh Reload of settings.json. AppSettings.Current is process-wide state shared by every test in
 * the class, so each test that changes a setting resets it in a finally block and saves again. The
 * key-check test also runs a loopback HttpListener that answers balance requests, and Pump spins
 * the message loop until an awaited result arrives.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using static LiteShot.Tests.TestSupport;

namespace LiteShot.Tests;

/// <summary>
/// One tray app hosts the settings windows of these tests. settings.json and the key store go to a
/// scratch folder (ApplicationData follows XDG_CONFIG_HOME under Mono), never the user's own.
/// </summary>
public sealed class SettingsHost : IDisposable
{
    /// <summary>
    /// The tray app that every settings form is built against; WithForm passes it to each
    /// SettingsForm, and the key-check test calls its ApplySettings.
    /// </summary>
    internal readonly TrayApp App;
    /// <summary>
    /// A unique folder per fixture, named with a hyphen-free GUID ("N" format), so repeated runs
    /// never share a settings.json.
    /// </summary>
    private readonly string scratch = Path.Combine(Path.GetTempPath(), "liteshot-settings-tests-" + Guid.NewGuid().ToString("N"));

    public SettingsHost()
    {
        // This is set first, before AppSettings.Current is touched on the next line and before the
        // TrayApp is built, so paths derived from ApplicationData during that work resolve inside
        // the scratch folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", scratch);
        // Not a first run, so the tray app writes no startup entry.
        AppSettings.Current.FirstRunShown = true;
        App = new TrayApp(launchedAtStartup: true);
    }

    public void Dispose()
    {
        // Exit is non-public, so it is found by reflection; the null-forgiving ! means a renamed
        // method fails here with a NullReferenceException instead of silently skipping shutdown.
        typeof(TrayApp).GetMethod("Exit", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(App, null);
        // An IOException during cleanup, such as a file still held open, is swallowed so disposal
        // cannot fail the run; other exception types still propagate.
        try { Directory.Delete(scratch, true); } catch (IOException) { }
    }
}

/// <summary>
/// xUnit creates one SettingsHost for the whole class and hands it to each test instance through
/// the primary constructor.
/// </summary>
public class SettingsTests(SettingsHost fixture) : IClassFixture<SettingsHost>
{
    /// <summary>
    /// Shorthand for the process-wide settings object that the form writes into and that each test
    /// resets.
    /// </summary>
    private static AppSettings Settings => AppSettings.Current;

    /// <summary>Opens the window on a page, runs the test on it, and closes it.</summary>
    private void WithForm(int page, Action<SettingsForm> test)
    {
        // The page argument is an index; tests pass either a named constant such as
        // SettingsForm.GeneralPage or a raw number such as 0 or 2.
        var form = new SettingsForm(fixture.App, page);
        try
        {
            // Showing the form and then pumping once lets it create its handles and finish layout
            // before the test reads control visibility.
            form.Show();
            Application.DoEvents();
            // The key check's await resumes on this thread while Pump runs (set after Show, which
            // installs WinForms' own context).
            SynchronizationContext.SetSynchronizationContext(new PumpContext());
            test(form);
        }
        finally
        {
            // Close runs even when the test throws, so a failed assertion does not leave a window
            // open for the next test.
            form.Close();
        }
    }

    /// <summary>
    /// This is a depth-first walk of the whole control tree: each child is yielded before its own
    /// descendants (via Prepend), and the root itself is not included.
    /// </summary>
    private static IEnumerable<Control> All(Control c) =>
        c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    /// <summary>
    /// Rows are matched by AccessibleName, which holds the row title; First throws when no row has
    /// that title, so a missing row becomes a test failure.
    /// </summary>
    private static SettingRow Row(Control root, string title) =>
        All(root).OfType<SettingRow>().First(r => r.AccessibleName == title);

    /// <summary>
    /// Returns the first control of type T under the row, in the walk order of All.
    /// </summary>
    private static T Part<T>(Control row) where T : Control => All(row).OfType<T>().First();

    /// <summary>The grey text under a row's title, as it would be painted now.</summary>
    private static string? Note(SettingRow row) =>
        ((Func<string?>?)typeof(SettingRow).GetField("description", BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(row))?.Invoke();

    /// <summary>Calls a control's protected OnClick, OnMouseDown… as a real click or press does.</summary>
    private static void Raise(Control c, string method, EventArgs e) =>
        c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, [e.GetType()], null)!
            .Invoke(c, [e]);

    /// <summary>
    /// The click is raised directly instead of through the message loop, so its handlers finish
    /// before the next assert runs.
    /// </summary>
    private static void Click(Control c) => Raise(c, "OnClick", EventArgs.Empty);

    /// <summary>
    /// Presses the centre of segment index out of count equal segments, at x =
    /// Width·(2·index+1)/(2·count); for a 300-px control with 3 segments, index 1 gives 300·3/6 =
    /// 150.
    /// </summary>
    private static void Pick(Segmented s, int index, int count) =>
        Raise(s, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, s.Width * (2 * index + 1) / (2 * count), s.Height / 2, 0));

    /// <summary>
    /// Resolved each time from AppSettings.Directory, which lies under the scratch folder set by
    /// the fixture.
    /// </summary>
    private static string SettingsFile => Path.Combine(AppSettings.Directory, "settings.json");

    /// <summary>What a fresh start would read from settings.json.</summary>
    private static AppSettings Reload() =>
        (AppSettings)typeof(AppSettings).GetMethod("Load", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, null)!;

    [Fact]
    public void Window_BuildsEveryPage_AndAClickedToggleIsSaved()
    {
        // A known baseline (detection on, bright mode and button names off) makes each click flip
        // its setting to a predictable value.
        Settings.DetectWindows = true;
        Settings.BrightMode = Settings.ButtonLabels = false;
        try
        {
            WithForm(SettingsForm.GeneralPage, form =>
            {
                // The General page is the opening page, so its "New versions" row is visible
                // before any navigation happens.
                Assert.True(Row(form, "New versions").Visible);
                (string page, string row)[] pages =
                [
                    ("Capture", "Magnifier"), ("Shortcuts", "Capture an area"), ("Saving", "Screenshots folder"),
                    ("Cloud & AI", "SyncNode API key"), ("General", "Notifications"),
                ];
                // Each nav button switches the page, after which a sample row of that page must be
                // visible; the page name is the assert message on failure.
                foreach (var (page, row) in pages)
                {
                    Click(All(form).OfType<NavButton>().Single(b => b.Text == page));
                    Assert.True(Row(form, row).Visible, page);
                }

                // Detection started true, so one click turns it off; the three asserts check the
                // control, the live settings and a fresh load, which shows the click was saved at
                // once.
                var detect = Part<ToggleSwitch>(Row(form, "Window detection"));
                Click(detect);
                Assert.False(detect.Checked);
                Assert.False(Settings.DetectWindows);
                Assert.False(Reload().DetectWindows);

                // Bright mode turns the button names on too, through the names switch.
                Click(Part<ToggleSwitch>(Row(form, "Bright mode")));
                Assert.True(Part<ToggleSwitch>(Row(form, "Button names")).Checked);
                // The reload shows that both flags reached the file, not only the on-screen
                // switch.
                var saved = Reload();
                Assert.True(saved.BrightMode && saved.ButtonLabels);
            });
        }
        finally
        {
            // This restores the same baseline as the start and saves it, so the file on disk
            // matches for later tests.
            Settings.DetectWindows = true;
            Settings.BrightMode = Settings.ButtonLabels = false;
            Settings.Save();
        }
    }

    [Fact]
    public void Keywords_KeepDistinctTrimmedWordsOfTwoOrMoreCharacters()
    {
        try
        {
            WithForm(0, form =>
            {
                // Splitting on commas and trimming gives six entries. The two one-letter entries
                // and the blank are dropped, and the lower-case repeat of the second word is
                // dropped as a case-insensitive duplicate. The first spelling and the original
                // order are kept, which leaves two words. Setting Text alone is enough to save
                // them.
                Part<FieldBox>(Row(form, "Keywords to hide")).Box.Text = "a, Bob ,bob, x,  , Acme Corp";
                Assert.Equal(new[] { "Bob", "Acme Corp" }, Settings.RedactKeywords);
                Assert.Equal(new[] { "Bob", "Acme Corp" }, Reload().RedactKeywords);
            });
        }
        finally
        {
            // An empty array restores the state with no keywords.
            Settings.RedactKeywords = [];
            Settings.Save();
        }
    }

    [Fact]
    public void HotkeyField_RecordsAPress_ClearsOnBackspace_AndKeepsEscFromTheWindow()
    {
        // The earlier binding is kept so that finally can put it back.
        var old = Settings.HotkeyCapture;
        try
        {
            WithForm(SettingsForm.ShortcutsPage, form =>
            {
                var box = Part<HotkeyBox>(Row(form, "Capture an area"));
                // Focusing the field makes it listen: Pump waits until KeyboardHook.Interceptor is
                // set, and the test then feeds keys straight into that delegate instead of a real
                // keyboard.
                box.Focus();
                Assert.True(Pump(() => KeyboardHook.Interceptor is not null), "the field never listened");

                // A combination passed to the interceptor is recorded by the box and saved
                // immediately, as the Reload check shows.
                KeyboardHook.Interceptor!(Keys.Control | Keys.Shift | Keys.D5);
                Assert.Equal(Keys.Control | Keys.Shift | Keys.D5, box.Hotkey);
                Assert.Equal(Keys.Control | Keys.Shift | Keys.D5, Reload().HotkeyCapture);

                // While a field listens, Esc neither closes the window nor changes the key.
                var processCmdKey = typeof(SettingsForm).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)!;
                // ProcessCmdKey is protected, so it is invoked by reflection with Escape and a
                // default Message; the form must still be undisposed afterwards.
                processCmdKey.Invoke(form, [new Message(), Keys.Escape]);
                Assert.False(form.IsDisposed);
                KeyboardHook.Interceptor!(Keys.Escape);
                Assert.Equal(Keys.Control | Keys.Shift | Keys.D5, Settings.HotkeyCapture);

                // Focus is set again and awaited with Pump before Backspace is sent to the
                // interceptor.
                box.Focus();
                Assert.True(Pump(() => box.Focused));
                // Backspace clears the binding to Keys.None, and the saved file shows that too.
                KeyboardHook.Interceptor!(Keys.Back);
                Assert.Equal(Keys.None, Reload().HotkeyCapture);
            });
            // Closing the window stops the listening.
            Assert.Null(KeyboardHook.Interceptor);
        }
        finally
        {
            // The original binding goes back into the settings and is written to disk.
            Settings.HotkeyCapture = old;
            Settings.Save();
        }
    }

    [Fact]
    public void FileNamePreview_FollowsThePatternAndTheFormat()
    {
        // Pattern, format and quality are captured together and restored as one tuple in finally.
        var (pattern, format, quality) = (Settings.FileNamePattern, Settings.ImageFormat, Settings.JpegQuality);
        // Starting from PNG means the JPEG quality row is disabled and the preview ends in .png.
        Settings.ImageFormat = "png";
        try
        {
            WithForm(2, form =>
            {
                var row = Row(form, "File name");
                // The preview updates from the text alone; {yyyy} becomes the current year, and
                // EndsWith allows any text before "Preview:" in the note.
                Part<FieldBox>(row).Box.Text = "Shot {yyyy}";
                Assert.EndsWith("Preview: Shot " + DateTime.Now.Year + ".png", Note(row));

                var jpegQuality = Part<Segmented>(Row(form, "JPEG quality"));
                Assert.False(jpegQuality.Enabled);
                // Pick(…, 1, 3) presses the middle of three format segments, which selects JPEG;
                // the quality row then enables and the preview extension follows.
                Pick(Part<Segmented>(Row(form, "Image format")), 1, 3);
                Assert.Equal("jpg", Settings.ImageFormat);
                Assert.True(jpegQuality.Enabled);
                Assert.EndsWith(".jpg", Note(row));

                // Index 3 of 4 is the last quality segment, which the saved value shows to be 100.
                Pick(jpegQuality, 3, 4);
                var saved = Reload();
                Assert.Equal(("Shot {yyyy}", "jpg", 100), (saved.FileNamePattern, saved.ImageFormat, saved.JpegQuality));
            });
        }
        finally
        {
            (Settings.FileNamePattern, Settings.ImageFormat, Settings.JpegQuality) = (pattern, format, quality);
            Settings.Save();
        }
    }

    [Fact]
    public void KeyCheck_StoresTheKeyEncrypted_AndShowsTheBalanceOrWhyNot()
    {
        // Binding to port 0 lets the OS choose a free port, which is read and then released so the
        // HttpListener can bind to it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // A SyncNode stand-in: one paid key, every other key unpaid.
        var server = new HttpListener();
        // HttpListener prefixes must end with a slash.
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // The serving loop runs on the thread pool until Close makes GetContextAsync throw, which
        // the empty catch absorbs.
        _ = Task.Run(async () =>
        {
            try
            {
                while (server.IsListening)
                {
                    var ctx = await server.GetContextAsync();
                    // Only the /balance path with the one paid key in the apiKey query gets 200
                    // and a balance; any other path or key gets 402 with an error body.
                    bool paid = ctx.Request.Url.AbsolutePath == "/balance" && ctx.Request.QueryString["apiKey"] == "sk-paid-1234";
                    ctx.Response.StatusCode = paid ? 200 : 402;
                    var body = Encoding.UTF8.GetBytes(paid ? "{\"balance\": 12.5}" : "{\"error\": \"Insufficient balance\"}");
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            }
            catch { /* stopped */ }
        });

        // SyncNodeClient.Base is static, so its earlier value is kept for the finally block.
        var oldBase = SyncNodeClient.Base;
        try
        {
            // The SyncNodeServer setting points the client at the stand-in.
            Settings.SyncNodeServer = $" http://127.0.0.1:{port}/ ";
            // The server setting carries surrounding spaces and a trailing slash; after
            // ApplySettings, Base holds it trimmed and without the slash.
            fixture.App.ApplySettings();
            Assert.Equal($"http://127.0.0.1:{port}", SyncNodeClient.Base);

            WithForm(SettingsForm.CloudPage, form =>
            {
                var row = Row(form, "SyncNode API key");
                // This local helper finds the row's pill button by its caption; Single throws if
                // there is none or more than one.
                PillButton Button(string text) => All(row).OfType<PillButton>().Single(b => b.Text == text);
                var field = Part<FieldBox>(row).Box;

                // Typing a key saves it at once: AiService holds it, the text of settings.json
                // does not contain it, and the note shows its last four characters.
                field.Text = "sk-paid-1234";
                Assert.Equal("sk-paid-1234", AiService.ApiKey);
                Assert.DoesNotContain("sk-paid-1234", File.ReadAllText(SettingsFile));
                Assert.StartsWith("✓ Saved, ending in 1234", Note(row));
                Assert.True(Button("Remove").Enabled);

                // The check is asynchronous. Pump runs the message loop until the note leaves
                // "Checking…", and the PumpContext set in WithForm lets the await resume on this
                // thread.
                Click(Button("Check"));
                Assert.True(Pump(() => Note(row) != "Checking…"));
                Assert.Equal("Connected · balance $12.50", Note(row));

                // A different key makes the next check send it, the server answers with 402, and
                // the note shows the empty-balance message.
                field.Text = "sk-unpaid-5678";
                Click(Button("Check"));
                Assert.True(Pump(() => Note(row) != "Checking…"));
                Assert.Equal("Your SyncNode balance is empty. Top up at syncnode.ai/billing.", Note(row));

                // Remove empties the field, disables itself and leaves no key in the reloaded
                // settings.
                Click(Button("Remove"));
                Assert.Equal("", field.Text);
                Assert.False(Button("Remove").Enabled);
                Assert.Null(Reload().SyncNodeKey);
            });
        }
        finally
        {
            // Closing the listener ends the serving loop; the server setting and key are cleared
            // and the settings saved.
            server.Close();
            SyncNodeClient.Base = oldBase;
            Settings.SyncNodeServer = null;
            AiService.ApiKey = null;
            Settings.Save();
        }
    }

    [Fact]
    public void UpdateMode_MapsOneChoiceOntoAutoUpdateAndCheckForUpdates()
    {
        var (auto, check) = (Settings.AutoUpdate, Settings.CheckForUpdates);
        // With both flags false, the three-way control must start on its third choice, index 2.
        Settings.AutoUpdate = Settings.CheckForUpdates = false;
        try
        {
            WithForm(SettingsForm.GeneralPage, form =>
            {
                var row = Row(form, "New versions");
                var mode = Part<Segmented>(row);
                Assert.Equal(2, mode.SelectedIndex);

                (bool, bool)[] expected = [(true, true), (false, true), (false, false)];
                // Choice i maps to the pair (AutoUpdate, CheckForUpdates): 0 turns both on, 1 only
                // checks, and 2 turns both off. Each pick is verified on a fresh load.
                for (int i = 0; i < 3; i++)
                {
                    Pick(mode, i, 3);
                    var saved = Reload();
                    Assert.Equal(expected[i], (saved.AutoUpdate, saved.CheckForUpdates));
                }
                // The loop ends on index 2, so the note describes the choice with both flags off.
                Assert.Equal("LiteShot only looks for updates when you ask.", Note(row));
            });
        }
        finally
        {
            (Settings.AutoUpdate, Settings.CheckForUpdates) = (auto, check);
            Settings.Save();
        }
    }

    [Fact]
    public void AppSettings_ReadBackFromSettingsJson_KeepsKeysAndCarriesOldFlagsOver()
    {
        var (capture, full, last, server) = (Settings.HotkeyCapture, Settings.HotkeyFullScreen, Settings.HotkeyLastRegion, Settings.SyncNodeServer);
        try
        {
            // A bare key, a key with two modifiers and Keys.None are saved and read back together,
            // covering flag combinations in the file format.
            Settings.HotkeyCapture = Keys.PrintScreen;
            Settings.HotkeyFullScreen = Keys.PrintScreen | Keys.Shift | Keys.Alt;
            Settings.HotkeyLastRegion = Keys.None;
            Settings.SyncNodeServer = "http://127.0.0.1:9";
            Settings.Save();
            var back = Reload();
            Assert.Equal((Keys.PrintScreen, Keys.PrintScreen | Keys.Shift | Keys.Alt, Keys.None),
                (back.HotkeyCapture, back.HotkeyFullScreen, back.HotkeyLastRegion));
            Assert.Equal("http://127.0.0.1:9", back.SyncNodeServer);

            // An older file: AutoBlurNames carries over to HidePersonalInfo and is not written again.
            File.WriteAllText(SettingsFile, "{ \"AutoBlurNames\": true, \"HotkeyCapture\": \"Snapshot, Control\" }");
            // The older file names the key as text; "Snapshot, Control" reads back as PrintScreen
            // plus Control, because Keys.Snapshot and Keys.PrintScreen share one value.
            var old = Reload();
            Assert.True(old.HidePersonalInfo);
            Assert.Equal(Keys.PrintScreen | Keys.Control, old.HotkeyCapture);
            // Saving the carried-over settings rewrites the whole file.
            old.Save();
            Assert.DoesNotContain("AutoBlurNames", File.ReadAllText(SettingsFile));

            // A broken file gives the defaults instead of an error.
            File.WriteAllText(SettingsFile, "{ not json");
            // After a parse failure the defaults apply, and the full-screen default is PrintScreen
            // with Shift.
            Assert.Equal(Keys.PrintScreen | Keys.Shift, Reload().HotkeyFullScreen);
        }
        finally
        {
            (Settings.HotkeyCapture, Settings.HotkeyFullScreen, Settings.HotkeyLastRegion, Settings.SyncNodeServer) = (capture, full, last, server);
            Settings.Save();
        }
    }

    [Fact]
    public void FontRegistry_CountsOnlyAFamilyThatReportsItsOwnName()
    {
        // Mono hands back a stand-in family for a missing name instead of throwing.
        Assert.False(FontRegistry.IsAvailable("No Such Family 7Q"));
        // An unknown name resolves to the family of Ui.SemiboldFamily instead.
        Assert.Equal(Ui.SemiboldFamily.Name, FontRegistry.Resolve("No Such Family 7Q").Name);

        // Any installed family must report as available and resolve to itself, compared without
        // case; First fails if no fonts are installed.
        var installed = FontRegistry.InstalledFamilies.First();
        Assert.True(FontRegistry.IsAvailable(installed));
        Assert.Equal(installed, FontRegistry.Resolve(installed).Name, ignoreCase: true);
    }
}
