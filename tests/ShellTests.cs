/*
 * Checks the tray app's shell jobs in two ways: most tests call its classes in this process, while
 * start, one-shot and exit are run as separate LiteShot.exe processes through StartApp, each with
 * its own TempDir as home. Tests that change the shared AppSettings.Current or the Run registry
 * value save it first and put it back in a finally block. WaitFor polls a condition while pumping
 * WinForms messages, so windows from ShowColour get painted before the screen is captured. Noise
 * gives the stitcher test repeatable page content.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LiteShot.Tests;

/// <summary>
/// The app shell: start, one-shot captures, screen and scrolling capture, pins, startup entry,
/// hotkey names, tray text, IPC and the log. Whole-program jobs run LiteShot.exe under Mono with a
/// throw-away HOME, so the user's settings and registry stay untouched.
/// </summary>
public class ShellTests
{
    /// <summary>
    /// Always the live shared settings object, so any test that changes it must put the old values
    /// back.
    /// </summary>
    static AppSettings Settings => AppSettings.Current;

    // ------------------------------------------------------------------ J1 start, J6 one-shot, J12 exit

    [Fact]
    public void Start_WaitsForTheGivenProcess_ThenPutsTheTrayUpAndKeepsRunningWithoutTheHook()
    {
        // A fresh home per run, so the settings file the tray writes can only come from this
        // process.
        using var home = new TempDir();
        // --wait holds the start back until that process has ended.
        using var old = Process.Start("sleep", "4")!;
        // The pid of the still-sleeping process is passed on, so the tray has to wait about four
        // seconds before it can start.
        using var app = StartApp(home, $"--startup --wait {old.Id}");
        try
        {
            // The constructor's last step saves the settings (FirstRunShown).
            string settings = Path.Combine(home.Path, ".config", "LiteShot", "settings.json");
            // Either the settings file appears or the app dies; the 30 s limit keeps a hung start
            // from blocking the suite.
            Assert.True(WaitFor(() => File.Exists(settings) || app.HasExited, 30000), "the tray never finished starting");
            // The order matters: had the tray skipped the wait, the settings file would exist
            // while the sleep process was still alive.
            Assert.True(old.HasExited, "the tray started before the waited-for process ended");
            // The one-second pause shows the process stays up after the keyboard hook fails under
            // Mono, rather than crashing just after it starts.
            Thread.Sleep(1000);
            Assert.False(app.HasExited, "the tray process ended");
            Assert.Contains("\"FirstRunShown\": true", File.ReadAllText(settings));
        }
        finally
        {
            // Kill only if still running: Kill on an exited process throws and would hide the real
            // assertion failure.
            if (!app.HasExited) app.Kill();
        }
    }

    /// <summary>
    /// A one-shot full capture should write exactly one PNG somewhere under the throw-away home and
    /// then exit with code 0.
    /// </summary>
    [Fact]
    public void OneShotFull_SavesTheScreenAndExits()
    {
        using var home = new TempDir();
        // Prefix and case are dropped: "--FULL" is "full".
        using var app = StartApp(home, "--FULL");
        Assert.True(app.WaitForExit(60000), "the one-shot capture did not exit");
        Assert.Equal(0, app.ExitCode);
        // Searched recursively because the test does not fix the screenshot folder, only that it
        // lies under HOME or its XDG folders.
        var saved = Directory.GetFiles(home.Path, "*.png", SearchOption.AllDirectories);
        var file = Assert.Single(saved);
        using var shot = new Bitmap(file);
        // The whole virtual screen spans every monitor, so the saved image must match its size
        // rather than the primary screen's.
        Assert.Equal(SystemInformation.VirtualScreen.Size, shot.Size);
    }

    /// <summary>
    /// --exit only signals a running tray; no settings file afterwards shows that the tray
    /// constructor, which saves settings last, never ran.
    /// </summary>
    [Fact]
    public void ExitFlag_OnlySignalsAndReturnsBeforeAnyTray()
    {
        using var home = new TempDir();
        using var app = StartApp(home, "--exit");
        Assert.True(app.WaitForExit(30000));
        Assert.Equal(0, app.ExitCode);
        Assert.False(File.Exists(Path.Combine(home.Path, ".config", "LiteShot", "settings.json")));
    }

    /// <summary>
    /// Runs in-process: an unknown mode makes RunOnce show the usage box, write usage to stderr and
    /// set exit code 2.
    /// </summary>
    [Fact]
    public void RunOnce_UnknownMode_PrintsUsageAndExitCodeTwo()
    {
        var stderr = Console.Error;
        var captured = new StringWriter();
        // The usage message box is closed as soon as it is up.
        using var closer = new System.Windows.Forms.Timer { Interval = 300 };
        // A WinForms timer ticks on this thread, and the message box's modal loop pumps those
        // ticks, so the box is closed without user input.
        closer.Tick += (_, _) => { foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close(); };
        closer.Start();
        Console.SetError(captured);
        try
        {
            // The leading slash and the unknown word together check that prefix stripping does not
            // let an unknown mode through.
            TrayApp.RunOnce("/panorama");
            Assert.Equal(2, Environment.ExitCode);
            Assert.Contains("Usage: LiteShot [capture|last|full]", captured.ToString());
        }
        finally
        {
            Console.SetError(stderr);
            // Reset here because RunOnce sets the process-wide Environment.ExitCode, which would
            // otherwise stay 2 after the test.
            Environment.ExitCode = 0;
        }
    }

    /// <summary>
    /// The 2000 ms bound sits below the hook's 3 s install wait, so passing proves the failure
    /// ended the wait early.
    /// </summary>
    [Fact]
    public void KeyboardHook_FailedInstall_LeavesItUninstalledAndReturnsAtOnce()
    {
        using var invoker = new Control();
        // CreateControl gives the invoker a handle, which the hook needs for marshalling back to
        // this thread.
        invoker.CreateControl();
        var watch = Stopwatch.StartNew();
        var hook = new KeyboardHook(invoker);
        // Under Mono user32 is missing: the hook thread catches that and stops the 3 s wait.
        Assert.False(hook.IsInstalled);
        Assert.True(watch.ElapsedMilliseconds < 2000, $"waited {watch.ElapsedMilliseconds} ms");
        hook.Dispose();
    }

    // ------------------------------------------------------------------ J2 capture, IPC

    [Fact]
    public void ScreenCapture_GrabsWhatIsOnScreen()
    {
        // The window colour is checked at (100, 75), the centre of this 200 by 150 area.
        var area = new Rectangle(140, 120, 200, 150);
        using var form = ShowColour(area, Color.FromArgb(255, 30, 160, 90));
        Bitmap? shot = null;
        // The capture is retried for up to 5 s because the window may not be painted yet; each
        // retry disposes the previous bitmap first.
        Assert.True(WaitFor(() =>
        {
            shot?.Dispose();
            shot = ScreenCapture.Capture(area, includeCursor: true);
            return shot.GetPixel(100, 75).ToArgb() == form.BackColor.ToArgb();
        }, 5000), "the captured area does not show the window");
        using (shot)
        {
            Assert.Equal(area.Size, shot!.Size);
            // Captures come back as 32-bit ARGB at 96 DPI whatever the screen reports, which later
            // drawing and saving can rely on.
            Assert.Equal(PixelFormat.Format32bppArgb, shot.PixelFormat);
            Assert.Equal(96f, shot.HorizontalResolution);
        }
        // No window list off Windows: the overlay simply offers no snapping.
        Assert.Empty(ScreenCapture.GetWindowRects());
    }

    /// <summary>
    /// The events are auto-reset, so each successful WaitOne consumes its signal; WaitOne(0) on
    /// exit checks that a capture request did not also raise an exit.
    /// </summary>
    [Fact]
    public void Ipc_SignalsTheEventsTheTrayListensOn()
    {
        // Mono keeps named events inside the process, so this listener stands where TrayApp's does.
        using var capture = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\LiteShot.CaptureRequest.6A1F");
        // The names must match the ones Ipc signals exactly, or WaitOne times out and the test
        // fails.
        using var exit = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\LiteShot.ExitRequest.6A1F");
        Ipc.RequestCapture();
        Assert.True(capture.WaitOne(1000));
        Assert.False(exit.WaitOne(0));
        Ipc.RequestExit();
        Assert.True(exit.WaitOne(1000));
    }

    // ------------------------------------------------------------------ J4 last area

    [Fact]
    public void LastRegion_IsReusedOnlyWhenItFitsTheScreens()
    {
        // The saved region is kept and restored in finally, since LastRegion lives in the shared
        // settings.
        var saved = Settings.LastRegion;
        try
        {
            // Two 1920 by 1080 screens side by side: x runs from -1920 to 1920.
            var screens = new Rectangle(-1920, 0, 3840, 1080);
            Settings.LastRegion = [-100, 10, 300, 200];
            // -100..200 horizontally and 10..210 vertically lie inside the screens, so the region
            // comes back as a Rectangle.
            Assert.Equal(new Rectangle(-100, 10, 300, 200), TrayApp.LastRegionWithin(screens));
            // A region on an unplugged monitor, a malformed one and none at all give no selection.
            Settings.LastRegion = [1900, 10, 300, 200];
            // This one runs from x 1900 to 2200, past the right edge at 1920, so it is dropped.
            Assert.Null(TrayApp.LastRegionWithin(screens));
            // Three numbers instead of four: malformed, so no region.
            Settings.LastRegion = [1, 2, 3];
            Assert.Null(TrayApp.LastRegionWithin(screens));
            Settings.LastRegion = null;
            Assert.Null(TrayApp.LastRegionWithin(screens));
        }
        finally
        {
            Settings.LastRegion = saved;
        }
    }

    // ------------------------------------------------------------------ J5 scrolling capture

    [Fact]
    public void ScrollCapture_PageThatDoesNotMove_EndsWithOneFrame()
    {
        // Same pattern as the capture test: wait until the coloured window really shows in a
        // capture before scrolling starts.
        var area = new Rectangle(400, 200, 240, 180);
        using var form = ShowColour(area, Color.FromArgb(255, 200, 40, 40));
        Assert.True(WaitFor(() =>
        {
            using var probe = ScreenCapture.Capture(area, false);
            return probe.GetPixel(10, 10).ToArgb() == form.BackColor.ToArgb();
        }, 5000));

        // Its awaits resume on the thread pool here: Mono's WinForms may drop posts to this thread
        // once other tests have run message loops on threads of their own.
        var previous = SynchronizationContext.Current;
        // Cleared only for the RunAsync call; the previous context is restored in finally even if
        // the wait fails.
        SynchronizationContext.SetSynchronizationContext(null);
        Task<ScrollCapture.Result> run;
        try
        {
            run = ScrollCapture.RunAsync(area);
            // Polling with WaitFor keeps messages pumping instead of blocking on run.Result, which
            // could stall any work that still needs this thread.
            Assert.True(WaitFor(() => run.IsCompleted, 15000), "the scrolling capture never ended");
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
        // Safe to read Result here: the task is known to be complete.
        var result = run.Result;
        using (result.Page)
        using (result.Backdrop)
        {
            // No wheel under Mono: the no-change rule ends the loop with the first frame.
            Assert.Equal(area.Size, result.Page.Size);
            // The backdrop is the full virtual screen, not the scrolled area.
            Assert.Equal(SystemInformation.VirtualScreen.Size, result.Backdrop.Size);
            Assert.Null(result.Note);
        }
    }

    /// <summary>
    /// Two views of one noise page 150 rows apart: top shows rows 0-399, next shows rows 150-549.
    /// </summary>
    [Fact]
    public void ScrollStitcher_JoinsShiftedFramesAndStopsOnTheSamePicture()
    {
        using var page = Noise(300, 900);
        using var top = page.Clone(new Rectangle(0, 0, 300, 400), PixelFormat.Format32bppArgb);
        using var next = page.Clone(new Rectangle(0, 150, 300, 400), PixelFormat.Format32bppArgb);

        var stitcher = new ScrollStitcher();
        Assert.Equal(StitchStep.Added, stitcher.Add(top));
        Assert.Equal(StitchStep.Added, stitcher.Add(next));
        // The stitcher found that next starts 150 rows below top.
        Assert.Equal(150, stitcher.LastShift);
        // Adding the same frame again with the last shift as a hint is reported as Same, which is
        // how a scroll that moved nothing is detected.
        Assert.Equal(StitchStep.Same, stitcher.Add(next, stitcher.LastShift));
        Assert.True(ScrollStitcher.SamePixels(next, next));
        Assert.False(ScrollStitcher.SamePixels(top, next));

        using var composed = stitcher.Compose();
        // 400 rows from the first frame plus the 150 new rows from the second give 550.
        Assert.Equal(new Size(300, 550), composed.Size);
        // Row 500 only exists in the second frame (its row 350), so it checks that the new rows
        // were appended in the right place.
        Assert.Equal(page.GetPixel(20, 500).ToArgb(), composed.GetPixel(20, 500).ToArgb());
    }

    // ------------------------------------------------------------------ J8 folder

    [Fact]
    public void OpenFolder_CreatesAMissingFolderAndNeverThrows()
    {
        // OpenFolder must create the folder; the two calls after it have no assertion, so the test
        // passes as long as they do not throw.
        using var dir = new TempDir();
        string folder = Path.Combine(dir.Path, "Screenshots");
        ImageOutput.OpenFolder(folder);
        Assert.True(Directory.Exists(folder));
        // The file named here is never created.
        ImageOutput.RevealInExplorer(Path.Combine(folder, "a.png"));
        ImageOutput.OpenUrl("https://example.invalid/#key");
    }

    // ------------------------------------------------------------------ J9 pins

    [Fact]
    public void Pin_ShowsAtItsPlace_ClickThroughDimsAndRestores_ClosingFreesTheImage()
    {
        // The bitmap is not disposed by the test: the pin takes ownership and frees it on close.
        var image = new Bitmap(80, 60);
        var pin = new PinForm(image, new Point(120, 90));
        pin.Show();
        // DoEvents lets the show and placement messages be handled before Location and ClientSize
        // are read.
        Application.DoEvents();
        Assert.Equal(new Point(120, 90), pin.Location);
        Assert.Equal(new Size(80, 60), pin.ClientSize);
        Assert.True(pin.TopMost);
        Assert.False(pin.ShowInTaskbar);

        pin.ClickThrough = true;
        Assert.True(pin.ClickThrough);
        // Click-through dims the pin to 60% opacity; turning it off restores full opacity.
        Assert.Equal(0.6, pin.Opacity, 2);
        pin.ClickThrough = false;
        Assert.Equal(1.0, pin.Opacity, 2);

        pin.Close();
        Assert.True(pin.IsDisposed);
        // GDI+ bitmaps throw ArgumentException on property access once disposed, so this proves
        // the pin disposed the image.
        Assert.Throws<ArgumentException>(() => image.Width);
    }

    // ------------------------------------------------------------------ J10 start with Windows

    [Fact]
    public void StartupRegistration_RoundTripsAndRefreshesAStaleEntry()
    {
        // The per-user Run key; the value named LiteShot is the startup entry.
        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        object? before;
        // Whatever entry existed before is saved so the finally block can restore it or delete the
        // test's own entry.
        using (var key = Registry.CurrentUser.CreateSubKey(run)) before = key.GetValue("LiteShot");
        try
        {
            StartupRegistration.Set(true);
            Assert.True(StartupRegistration.IsEnabled);
            string command;
            using (var key = Registry.CurrentUser.OpenSubKey(run, true)!)
            {
                command = (string)key.GetValue("LiteShot")!;
                // The path is quoted so one with spaces still parses, followed by the --startup
                // flag.
                Assert.StartsWith("\"", command);
                Assert.EndsWith("\" --startup", command);
                // Simulates an entry left pointing at an older install; Refresh should rewrite it
                // to the current command.
                key.SetValue("LiteShot", "\"C:\\Old\\LiteShot.exe\" --startup");
            }
            StartupRegistration.Refresh();
            using (var key = Registry.CurrentUser.OpenSubKey(run)!) Assert.Equal(command, key.GetValue("LiteShot"));

            StartupRegistration.Set(false);
            Assert.False(StartupRegistration.IsEnabled);
            // Refresh never creates a missing entry.
            StartupRegistration.Refresh();
            Assert.False(StartupRegistration.IsEnabled);
        }
        finally
        {
            using var key = Registry.CurrentUser.CreateSubKey(run);
            // DeleteValue with false does not throw when the value is already gone.
            if (before != null) key.SetValue("LiteShot", before);
            else key.DeleteValue("LiteShot", false);
        }
    }

    // ------------------------------------------------------------------ J11 update notice in the tray text

    [Fact]
    public void TrayText_StaysUnder64CharactersWithTheUpdateNote()
    {
        // Both settings are saved as a tuple and restored together in finally.
        var (hotkey, latest) = (Settings.HotkeyCapture, Settings.LatestVersion);
        try
        {
            // The longest modifier set makes the text too long, so the tray text must be cut.
            Settings.HotkeyCapture = Keys.Control | Keys.Shift | Keys.Alt | Keys.PrintScreen;
            Settings.LatestVersion = "999.0.0";
            string text = TrayApp.TrayText();
            // Cut to 63 characters, one below the 64 the test name sets, and the ellipsis at the
            // end shows the text was cut.
            Assert.Equal(63, text.Length);
            Assert.StartsWith("LiteShot — Ctrl + Shift + Alt + PrtScn to capture · update", text);
            Assert.EndsWith("…", text);

            Settings.HotkeyCapture = Keys.None;
            Settings.LatestVersion = null;
            // With no hotkey and no update the text is just the app name.
            Assert.Equal("LiteShot", TrayApp.TrayText());
        }
        finally
        {
            (Settings.HotkeyCapture, Settings.LatestVersion) = (hotkey, latest);
        }
    }

    // ------------------------------------------------------------------ rules the jobs rest on

    [Fact]
    public void HotkeyText_NamesKeysAndTheirAliasesTheSameWay()
    {
        // Modifiers are listed as Ctrl, Shift, Alt whatever order the flags are given in; Snapshot
        // is the same value as PrintScreen and prints as PrtScn.
        Assert.Equal("Ctrl + Shift + Alt + PrtScn", HotkeyText.Format(Keys.Alt | Keys.Shift | Keys.Control | Keys.Snapshot));
        Assert.Equal("PgDn", HotkeyText.Format(Keys.PageDown));
        // Prior shares its value with PageUp, so the alias gets the same name.
        Assert.Equal("PgUp", HotkeyText.Format(Keys.Prior));
        Assert.Equal("Enter", HotkeyText.Format(Keys.Enter));
        Assert.Equal("Ctrl + 7", HotkeyText.Format(Keys.Control | Keys.D7));
        Assert.Equal("Num 3", HotkeyText.Format(Keys.NumPad3));
        Assert.Equal("Alt + -", HotkeyText.Format(Keys.Alt | Keys.OemMinus));
        Assert.Equal("`", HotkeyText.Format(Keys.Oemtilde));
        Assert.Equal("Shift + F24", HotkeyText.Format(Keys.Shift | Keys.F24));
        Assert.Equal("←", HotkeyText.Format(Keys.Left));
        Assert.Equal("Esc", HotkeyText.Format(Keys.Escape));
        Assert.Equal("None", HotkeyText.Format(Keys.None));
        Assert.Equal("Home", HotkeyText.Format(Keys.Home));
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>LiteShot.exe under Mono, with HOME and the XDG folders in the given directory.</summary>
    static Process StartApp(TempDir home, string args)
    {
        // The assembly holding TrayApp is LiteShot.exe itself, run through mono.
        string exe = typeof(TrayApp).Assembly.Location;
        var info = new ProcessStartInfo("mono", $"\"{exe}\" {args}")
        {
            UseShellExecute = false,
        };
        // HOME and both XDG folders point into the temp dir, so settings and saved files land
        // there and not in the user's profile.
        info.EnvironmentVariables["HOME"] = home.Path;
        info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home.Path, ".config");
        info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home.Path, ".local", "share");
        return Process.Start(info)!;
    }

    /// <summary>
    /// Checks the condition before the first wait, so a condition that already holds returns at
    /// once; otherwise it pumps messages and sleeps 50 ms between checks until ms has passed.
    /// </summary>
    static bool WaitFor(Func<bool> done, int ms)
    {
        var watch = Stopwatch.StartNew();
        while (!done())
        {
            if (watch.ElapsedMilliseconds > ms) return false;
            Application.DoEvents();
            Thread.Sleep(50);
        }
        return true;
    }

    /// <summary>A borderless window of one colour exactly over the area.</summary>
    static Form ShowColour(Rectangle area, Color colour)
    {
        // Manual start position so Bounds is honoured instead of a default placement.
        var form = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            Bounds = area,
            BackColor = colour,
            TopMost = true,
            ShowInTaskbar = false,
        };
        form.Show();
        // Bounds are set again after Show in case showing changed the window's placement.
        form.Bounds = area;
        Application.DoEvents();
        return form;
    }

    /// <summary>Rows of seeded noise: every row distinct and busy, as page content is.</summary>
    static Bitmap Noise(int width, int height)
    {
        var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        // A fixed seed gives the same page on every run; random colours per pixel make each row
        // distinct, so a shift can only match in one place.
        var random = new Random(7);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                bmp.SetPixel(x, y, Color.FromArgb(255, random.Next(256), random.Next(256), random.Next(256)));
        return bmp;
    }

    /// <summary>
    /// A unique folder per instance; Dispose removes it with everything inside and ignores
    /// failures, for example files still held by a child process.
    /// </summary>
    sealed class TempDir : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "liteshot-shell-" + Guid.NewGuid().ToString("N"));
        public TempDir() => Directory.CreateDirectory(Path);
        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch { /* ignore */ }
        }
    }
}
