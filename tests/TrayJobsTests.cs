using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using LiteShot.Stubs;
using static LiteShot.Tests.TestSupport;

namespace LiteShot.Tests;

/// <summary>
/// Tray jobs driven through the tray app's own menu and windows: recent uploads, exit, AI video and
/// Ask AI, against the stand-ins in stubs/ on loopback. settings.json and the key store go to a
/// scratch folder (ApplicationData follows XDG_CONFIG_HOME under Mono).
/// </summary>
public class TrayJobsTests
{
    static AppSettings Settings => AppSettings.Current;

    /// <summary>
    /// A scratch config folder for the test, and afterwards AppSettings.Current, SyncNodeClient.Base,
    /// TrayApp.Instance and XDG_CONFIG_HOME put back as they were.
    /// </summary>
    sealed class Scratch : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "liteshot-tray-jobs-" + Guid.NewGuid().ToString("N"));
        readonly string memory = JsonSerializer.Serialize(AppSettings.Current);
        readonly string syncNode = SyncNodeClient.Base;
        readonly TrayApp? instance = TrayApp.Instance;
        readonly string? config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public Scratch()
        {
            Directory.CreateDirectory(Path);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", System.IO.Path.Combine(Path, "config"));
            // Not a first run, so a tray app writes no startup entry.
            AppSettings.Current.FirstRunShown = true;
        }

        public void Dispose()
        {
            RestoreSettings(memory);
            SyncNodeClient.Base = syncNode;
            typeof(TrayApp).GetProperty(nameof(TrayApp.Instance))!.SetValue(null, instance);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Installs a PumpContext for the test's awaits, and puts the previous one back. Mono's Control
    /// constructor swaps in WinForms' own context unless AutoInstall is off, so it is off meanwhile:
    /// the app makes menus and windows between a click and its await.
    /// </summary>
    sealed class Pumped : IDisposable
    {
        readonly SynchronizationContext? previous = SynchronizationContext.Current;
        readonly bool autoInstall = WindowsFormsSynchronizationContext.AutoInstall;

        public Pumped()
        {
            WindowsFormsSynchronizationContext.AutoInstall = false;
            SynchronizationContext.SetSynchronizationContext(new PumpContext());
        }

        public void Dispose()
        {
            WindowsFormsSynchronizationContext.AutoInstall = autoInstall;
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    static void Exit(TrayApp app) =>
        typeof(TrayApp).GetMethod("Exit", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(app, null);

    static NotifyIcon Tray(TrayApp app) =>
        (NotifyIcon)typeof(TrayApp).GetField("tray", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(app)!;

    /// <summary>The tray icon's menu item with this text.</summary>
    static ToolStripMenuItem MenuItem(TrayApp app, string text) =>
        Tray(app).ContextMenuStrip!.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);

    /// <summary>The last balloon the tray showed, for failure messages.</summary>
    static string Balloon(TrayApp app) => Tray(app).BalloonTipTitle + ": " + Tray(app).BalloonTipText;

    static ToolStripMenuItem Sub(ToolStripMenuItem parent, string text) =>
        parent.DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == text);

    static string SettingsFile => Path.Combine(AppSettings.Directory, "settings.json");

    // ------------------------------------------------------------------ J7 recent uploads

    [Fact]
    public void RecentUploads_DropsExpired_DeleteNowRemovesTheFile_ClearEmptiesTheHistory()
    {
        using var scratch = new Scratch();
        using var server = FortefileStub.Start(0);
        Settings.FortefileServer = server.BaseUrl;
        byte[] png;
        using (var shot = Solid(40, 30, Color.SteelBlue)) png = ImageOutput.ToPng(shot);
        var upload = Task.Run(() => Uploader.UploadAsync(png, "1h", encrypt: true)).Result;
        var live = new UploadRecord { Url = upload.Url, Time = DateTime.Now, Expires = upload.Expires, Id = upload.Id, DeleteToken = upload.DeleteToken };
        var permanent = new UploadRecord { Url = "https://fortefile.com/kept#k", Time = DateTime.Now.AddHours(-1) };
        var expired = new UploadRecord { Url = "https://fortefile.com/gone#k", Time = DateTime.Now.AddDays(-2), Expires = DateTime.Now.AddDays(-1), Id = "gone", DeleteToken = "t" };
        Settings.Uploads = [live, permanent, expired];

        var app = new TrayApp(launchedAtStartup: true);
        using var pumped = new Pumped();
        try
        {
            var recent = MenuItem(app, "Recent uploads");
            recent.ShowDropDown();
            Application.DoEvents();

            // The expired link is dropped, and the file says so too.
            Assert.Equal(new[] { live, permanent }, Settings.Uploads);
            Assert.DoesNotContain("fortefile.com/gone", File.ReadAllText(SettingsFile));
            var shown = recent.DropDownItems.OfType<ToolStripMenuItem>().ToList();
            Assert.Equal(3, shown.Count);
            Assert.EndsWith(upload.Url.Split('#')[0].Replace("http://", "").Replace("https://", ""), shown[0].Text);
            Assert.StartsWith("deletes in ", shown[0].ShortcutKeyDisplayString);
            Assert.Equal("permanent", shown[1].ShortcutKeyDisplayString);
            Assert.Equal(new[] { "Copy link", "Open in browser", "Delete now" }, shown[0].DropDownItems.OfType<ToolStripMenuItem>().Select(i => i.Text));
            // No delete token, no "Delete now".
            Assert.Equal(new[] { "Copy link", "Open in browser" }, shown[1].DropDownItems.OfType<ToolStripMenuItem>().Select(i => i.Text));

            Sub(shown[0], "Delete now").PerformClick();
            Assert.True(Pump(() => !Settings.Uploads.Contains(live)), "the deleted upload stayed in the history; " + Balloon(app));
            using (var http = new HttpClient())
                Assert.Equal(HttpStatusCode.NotFound, Task.Run(() => http.GetAsync(upload.Url.Split('#')[0])).Result.StatusCode);
            Assert.DoesNotContain(upload.Id, File.ReadAllText(SettingsFile));

            recent.HideDropDown();
            recent.ShowDropDown();
            Application.DoEvents();
            Sub(recent, "Clear history").PerformClick();
            Assert.Empty(Settings.Uploads);
            Assert.DoesNotContain("fortefile.com/kept", File.ReadAllText(SettingsFile));
            recent.HideDropDown();
            recent.ShowDropDown();
            Assert.False(Assert.Single(recent.DropDownItems.OfType<ToolStripMenuItem>()).Enabled);
            recent.HideDropDown();
        }
        finally
        {
            Exit(app);
        }
    }

    // ------------------------------------------------------------------ J3 capture full screen

    [Fact]
    public void CaptureFullScreen_SavesCopiesAndItsBalloonOpensTheFolder()
    {
        using var scratch = new Scratch();
        Settings.SaveFolder = Path.Combine(scratch.Path, "shots");
        Settings.HidePersonalInfo = false;
        Settings.ShowNotifications = true;
        // xdg-open stands in as a script that writes down what it was asked to open.
        string bin = Path.Combine(scratch.Path, "bin"), opened = Path.Combine(scratch.Path, "opened");
        Directory.CreateDirectory(bin);
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
        System.Diagnostics.Process.Start("chmod", $"+x {bin}/xdg-open")!.WaitForExit();
        string? path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);

        var app = new TrayApp(launchedAtStartup: true);
        using var pumped = new Pumped();
        try
        {
            MenuItem(app, "Capture full screen").PerformClick();
            Assert.True(Pump(() => Directory.Exists(Settings.SaveFolder) && Directory.GetFiles(Settings.SaveFolder).Length > 0), "nothing saved");
            using (var file = new Bitmap(Assert.Single(Directory.GetFiles(Settings.SaveFolder))))
                Assert.Equal(SystemInformation.VirtualScreen.Size, file.Size);
            Assert.True(Clipboard.ContainsImage());

            // The balloon's click shows the folder, though another balloon was up before it.
            typeof(NotifyIcon).GetMethod("OnBalloonTipClicked", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(Tray(app), [EventArgs.Empty]);
            Assert.True(Pump(() => File.Exists(opened) && File.ReadAllText(opened).Trim() == Settings.SaveFolder), "the folder was not opened");
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Exit(app);
        }
    }

    // ------------------------------------------------------------------ J12 exit

    [Fact]
    public void Exit_EndsTheMessageLoopTheTrayRunsIn()
    {
        using var scratch = new Scratch();
        // Mono posts the quit of a loop without a main form to the window of the first thread that
        // used WinForms in the domain, so the tray runs where its thread is that first one, as in
        // LiteShot.exe: a fresh domain (with the scratch settings) whose only UI thread is the tray's.
        var domain = AppDomain.CreateDomain("tray-exit", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            domain.DoCallBack(RunTrayAndClickExit);
            Assert.Equal("ended, icon hidden", domain.GetData("outcome"));
        }
        finally
        {
            AppDomain.Unload(domain);
        }
    }

    /// <summary>Runs in the fresh domain: the tray app's loop on its own STA thread, Exit clicked from inside it.</summary>
    static void RunTrayAndClickExit()
    {
        string outcome = "the tray's message loop kept running after Exit";
        var ui = new Thread(() =>
        {
            try
            {
                AppSettings.Current.FirstRunShown = true;
                var app = new TrayApp(launchedAtStartup: true);
                var tray = Tray(app);
                // The click comes from inside the loop, as a menu click does.
                var click = new System.Windows.Forms.Timer { Interval = 100 };
                click.Tick += (_, _) => { click.Dispose(); MenuItem(app, "Exit").PerformClick(); };
                click.Start();
                Application.Run(app);
                outcome = tray.Visible ? "ended, icon still up" : "ended, icon hidden";
            }
            catch (Exception ex) { outcome = ex.ToString(); }
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.IsBackground = true;
        ui.Start();
        ui.Join(10000);
        AppDomain.CurrentDomain.SetData("outcome", outcome);
    }

    // ------------------------------------------------------------------ J24 AI video

    [Fact]
    public void AiVideo_IsSavedBesideTheScreenshots_MadeFromTheCapture()
    {
        using var scratch = new Scratch();
        var accounts = Path.Combine(scratch.Path, "accounts.json");
        File.WriteAllText(accounts, """{"sn-test-video":{"balance":1}}""");
        var folder = Path.Combine(scratch.Path, "Screenshots");
        Settings.SaveFolder = folder;
        Settings.AiVideoModel = "seedance-lite";
        AiService.ApiKey = "sn-test-video";
        using var server = SyncNodeStub.Start(0, accounts);

        var app = new TrayApp(launchedAtStartup: true);
        SyncNodeClient.Base = server.BaseUrl;
        using var pumped = new Pumped();
        try
        {
            app.RunAi(Solid(64, 48, Color.FromArgb(30, 160, 90)), AiKind.Video, "Slow cinematic zoom in");

            Assert.True(Pump(() => Directory.Exists(folder) && Directory.GetFiles(folder).Length > 0
                                   && !Application.OpenForms.OfType<AiProgressForm>().Any()), "no video was saved; " + Balloon(app));
            var file = Assert.Single(Directory.GetFiles(folder));
            Assert.StartsWith("Video_", Path.GetFileName(file));
            Assert.Equal(".avi", Path.GetExtension(file));

            // The first frame is the capture itself: its size and its colour.
            var avi = File.ReadAllBytes(file);
            Assert.Equal("AVI ", System.Text.Encoding.ASCII.GetString(avi, 8, 4));
            int chunk = IndexOf(avi, "00dc"u8.ToArray(), IndexOf(avi, "movi"u8.ToArray(), 0));
            using var frame = new Bitmap(new MemoryStream(avi, chunk + 8, BitConverter.ToInt32(avi, chunk + 4)));
            Assert.Equal(new Size(64, 48), frame.Size);
            var pixel = frame.GetPixel(32, 24);
            Assert.True(Math.Abs(pixel.R - 30) < 16 && Math.Abs(pixel.G - 160) < 16 && Math.Abs(pixel.B - 90) < 16, pixel.ToString());
        }
        finally
        {
            Exit(app);
        }
    }

    static int IndexOf(byte[] haystack, byte[] needle, int start)
    {
        for (int i = start; i <= haystack.Length - needle.Length; i++)
            if (haystack.AsSpan(i, needle.Length).SequenceEqual(needle)) return i;
        throw new InvalidDataException("not found");
    }

    // ------------------------------------------------------------------ J25 Ask AI

    [Fact]
    public void AskAi_UnpaidKeyGetsTheTopUpMessage_ThenThePaidQuestionIsAnswered()
    {
        using var scratch = new Scratch();
        var accounts = Path.Combine(scratch.Path, "accounts.json");
        using var server = SyncNodeStub.Start(0, accounts);
        SyncNodeClient.Base = server.BaseUrl;
        AiService.ApiKey = "sn-test-ask";

        var form = new AskAiForm(Solid(120, 80, Color.White), null);
        try
        {
            form.Show();
            Application.DoEvents();
            using var pumped = new Pumped();
            var controls = All(form).ToList();
            var input = controls.OfType<TextBox>().Single(t => !t.ReadOnly);
            var transcript = controls.OfType<TextBox>().Single(t => t.ReadOnly);
            var ask = controls.OfType<Button>().Single(b => b.Text == "Ask");
            var status = controls.OfType<Label>().Where(l => l is not LinkLabel);

            input.Text = "What's on this page?";
            ask.PerformClick();
            const string topUp = "Your SyncNode balance is empty. Top up at syncnode.ai/billing.";
            Assert.True(Pump(() => status.Any(l => l.Text == topUp)), "no top-up message");
            // The question comes back to be asked again.
            Assert.Equal("What's on this page?", input.Text);

            File.WriteAllText(accounts, """{"sn-test-ask":{"balance":1}}""");
            ask.PerformClick();
            Assert.True(Pump(() => transcript.Text.Contains("You asked")), "no answer");
            Assert.StartsWith("You: What's on this page?", transcript.Text);
            Assert.Contains("You asked: \"What's on this page?\"", transcript.Text);
            Assert.Contains("The screenshot is 120 × 80 pixels.", transcript.Text);
            Assert.DoesNotContain(status, l => l.Text == topUp);
        }
        finally
        {
            form.Close();
        }
    }

    static IEnumerable<Control> All(Control c) =>
        c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
}
