/*
 * Runs the tray side of the app on one UI thread. Tray clicks, menu items, hotkeys and named-event
 * signals from other launches all end up there, calling StartCapture, CaptureFullScreen or Exit.
 * The public methods Upload, RunAi, AskAi, Pin, Ocr and RememberRegion take a chosen image or area
 * and finish the job. Shared state is the settings singleton, saved after each change, plus flags
 * (scrollCapturing, checking, updating, uploadsInFlight) that keep work from overlapping. A timer
 * drives update checks, and Busy holds back an automatic install until no form is visible and no
 * upload is running.
 */
using System.Collections.Specialized;
using System.Drawing.Imaging;
using LiteShot.Overlay;

namespace LiteShot;

/// <summary>
/// LiteShot's main logic, driven from the tray icon. It listens for the
/// screenshot hotkeys, lets you take screenshots and scrolling captures,
/// upload them or bring them up in an AI editor, pin them on screen, and
/// copy text out of them.
/// </summary>
internal sealed class TrayApp : ApplicationContext
{
    /// <summary>The currently running instance, so other parts of LiteShot can reach it.</summary>
    public static TrayApp? Instance { get; private set; }

    /// <summary>The tray icon, taken from the executable.</summary>
    public static Icon AppIcon { get; } = LoadIcon();
    /// <summary>
    /// Read through on every use, so code here always sees whatever AppSettings.Current is at that
    /// moment.
    /// </summary>
    static AppSettings Settings => AppSettings.Current;

    readonly NotifyIcon tray;
    readonly ContextMenuStrip menu;
    readonly KeyboardHook hook;
    /// <summary>
    /// Created on the constructing thread so thread-pool callbacks and system events can post work
    /// back to the UI thread through BeginInvoke.
    /// </summary>
    readonly Control invoker = new();
    readonly EventWaitHandle captureSignal;
    /// <summary>
    /// Each pin removes itself when it closes, so this list only holds pins that are still open.
    /// </summary>
    readonly List<PinForm> pins = [];
    readonly RegisteredWaitHandle? captureWait;
    readonly RegisteredWaitHandle? exitWait;
    readonly EventWaitHandle exitSignal;

    /// <summary>
    /// These items are assigned in BuildMenu, which the constructor runs before anything reads
    /// them.
    /// </summary>
    ToolStripMenuItem captureItem = null!;
    ToolStripMenuItem fullItem = null!;
    ToolStripMenuItem lastItem = null!;
    ToolStripMenuItem scrollItem = null!;
    ToolStripMenuItem recentItem = null!;
    ToolStripMenuItem folderItem = null!;
    ToolStripMenuItem optionsItem = null!;
    ToolStripMenuItem exitItem = null!;
    ToolStripMenuItem shortcutsItem = null!;
    ToolStripMenuItem startupItem = null!;
    ToolStripMenuItem updateItem = null!;
    ToolStripMenuItem clickablePinsItem = null!;
    ToolStripMenuItem closePinsItem = null!;
    readonly System.Windows.Forms.Timer updateTimer = new();

    CaptureOverlay? overlay;
    SettingsForm? settingsForm;
    Action? balloonClick;
    /// <summary>
    /// True while a scrolling capture runs. StartCapture and StartScrollCapture both return early
    /// while it is set.
    /// </summary>
    bool scrollCapturing;
    bool updating;
    bool checking;
    /// <summary>
    /// Counts Upload calls that have started but not finished. It feeds Busy, so an automatic
    /// install waits for them.
    /// </summary>
    int uploadsInFlight;

    /// <summary>True while something is being sent or edited.</summary>
    bool Busy =>
        uploadsInFlight > 0 ||
        Application.OpenForms.Cast<Form>().Any(f => f.Visible);

    /// <summary>Records the running version; true when it was just updated.</summary>
    static bool NoticeVersion(bool justUpdated)
    {
        // WasUpdated must see the previous run's version before the next line overwrites it with
        // the current one.
        bool updated = Updater.WasUpdated(Settings.LastRunVersion, justUpdated);
        Settings.LastRunVersion = Updater.CurrentVersion.ToString();
        if (updated) Settings.UpdatedAt = DateTime.Now;
        return updated;
    }

    /// <summary>The first sentence or two of the release notes, compact enough for a notification.</summary>
    static string? Brief(string? notes)
    {
        if (string.IsNullOrWhiteSpace(notes)) return null;
        // Splitting on null separators splits on any whitespace, so "Fixes\r\n  crash" is joined
        // back as "Fixes crash".
        notes = string.Join(" ", notes.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // The result is never longer than 160 characters. A 200-character note becomes its first
        // 159 characters, trailing spaces trimmed, plus an ellipsis.
        return notes.Length <= 160 ? notes : notes[..159].TrimEnd() + "…";
    }

    public TrayApp(bool launchedAtStartup, bool justUpdated = false)
    {
        // Set first, so anything reached from the rest of the constructor can already find this
        // instance.
        Instance = this;

        // BeginInvoke needs a created handle, so this must happen before the hook and the wait
        // callbacks below can use the invoker.
        invoker.CreateControl();              // bind to this thread so it can be used as an "invoker"
        hook = new KeyboardHook(invoker);
        hook.Pressed += OnHotkey;

        menu = BuildMenu();
        tray = new NotifyIcon
        {
            Icon = new Icon(AppIcon, SystemInformation.SmallIconSize),
            Text = "LiteShot",
            ContextMenuStrip = menu,
            Visible = true,
        };
        // Only the left button starts a capture; the right button is left to the context menu.
        tray.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) Delayed(() => StartCapture());
        };
        tray.BalloonTipClicked += (_, _) =>
        {
            // The action is taken and cleared before it runs. A balloon shown from inside it keeps
            // its own action, and a repeated click can't run this one twice.
            var handler = balloonClick;
            balloonClick = null;
            handler?.Invoke();
        };
        // Closing a balloon also drops its action.
        tray.BalloonTipClosed += (_, _) => balloonClick = null;

        // Another launch signals us rather than running a second tray icon.
        captureSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\LiteShot.CaptureRequest.6A1F");
        // The event is auto-reset and the wait repeats. Each Set from another launch fires once on
        // a pool thread, which posts StartCapture to the UI thread, and the wait stays registered
        // for later signals.
        captureWait = ThreadPool.RegisterWaitForSingleObject(captureSignal, (_, _) =>
            invoker.BeginInvoke(() => StartCapture()), null, Timeout.Infinite, false);

        // Quitting is requested the same way.
        exitSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\LiteShot.ExitRequest.6A1F");
        // This wait runs only once, since Exit tears everything down.
        exitWait = ThreadPool.RegisterWaitForSingleObject(exitSignal, (_, _) =>
            invoker.BeginInvoke(Exit), null, Timeout.Infinite, true);
        // This is a static event, so Exit unsubscribes to stop it calling into an app that has
        // shut down.
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;

        updateTimer.Tick += (_, _) => UpdateTick();

        Updater.CleanUp();
        // FirstRunShown is still false here on the very first launch; the end of the constructor
        // sets and saves it.
        if (!Settings.FirstRunShown) StartupRegistration.Set(true); // on first run
        else StartupRegistration.Refresh(); // keep the startup entry pointing at this executable

        // Runs before Save so the old LastRunVersion is read first and the new one is then
        // persisted.
        bool update = NoticeVersion(justUpdated);
        ApplySettings();

        // At most one startup balloon appears, in this priority: update notice, hotkey failure,
        // then the welcome text. The welcome text shows when launched by hand or on the first run,
        // but not on later automatic starts.
        if (update)
        {
            // Notes saved by InstallUpdate are shown only when they were saved for the version now
            // running; otherwise the generic text is used.
            string? brief = Settings.NotesVersion == Updater.CurrentVersion.ToString() ? Brief(Settings.Notes) : null;
            Notify($"LiteShot updated to {Updater.CurrentVersion}",
                   brief ?? "Click to see your update settings.", () => ShowSettings(4),
                   force: true);
        }
        else if (!hook.IsInstalled)
            Notify("Hotkeys unavailable",
                   "LiteShot couldn't register its keyboard shortcuts. Use the tray icon to take screenshots.",
                   error: true);
        else if (!launchedAtStartup || !Settings.FirstRunShown)
            Notify("LiteShot is running",
                   $"Press {HotkeyText.Format(Settings.HotkeyCapture)} to take a screenshot, or click the tray icon. Change the key under {"Change shortcuts"} in the tray menu.",
                   force: true);
        Settings.FirstRunShown = true;
        Settings.Save();
    }

    static Icon LoadIcon()
    {
        using var s = typeof(TrayApp).Assembly.GetManifestResourceStream("LiteShot.app.ico");
        // Falls back to the stock application icon when the embedded resource is absent.
        return s != null ? new Icon(s) : SystemIcons.Application;
    }

    ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip { Renderer = new ModernMenuRenderer() };
        // The capture items go through Delayed; hotkeys call the same methods directly.
        captureItem = new ToolStripMenuItem("Take screenshot", null, (_, _) => Delayed(() => StartCapture()));
        captureItem.Font = new Font(captureItem.Font, FontStyle.Bold);
        fullItem    = new ToolStripMenuItem("Capture full screen", null, (_, _) => Delayed(CaptureFullScreen));
        lastItem    = new ToolStripMenuItem("Capture last area", null, (_, _) => Delayed(() => StartCapture(useLastRegion: true)));
        scrollItem  = new ToolStripMenuItem("Scrolling capture", null, (_, _) => Delayed(() => StartCapture(scrolling: true)));
        recentItem = new ToolStripMenuItem("Recent uploads");
        // Placeholder until the submenu is opened.
        recentItem.DropDownItems.Add(new ToolStripMenuItem("No uploads yet") { Enabled = false });
        // The submenu is rebuilt on every open, so the list and its expiry countdowns reflect the
        // current time.
        recentItem.DropDownOpening += (_, _) => FillRecentUploads();
        recentItem.DropDown.Renderer = new ModernMenuRenderer();
        folderItem = new ToolStripMenuItem("Open screenshots folder", null, (_, _) => ImageOutput.OpenFolder(Settings.SaveFolder));
        clickablePinsItem = new ToolStripMenuItem("Make pins clickable", null, (_, _) =>
        { foreach (var p in pins) p.ClickThrough = false; });
        closePinsItem = new ToolStripMenuItem("Close all pins", null, (_, _) => CloseAllPins());
        shortcutsItem = new ToolStripMenuItem("Change shortcuts…", null, (_, _) => ShowSettings(1));
        // Toggles against the live registration state rather than a stored flag.
        startupItem = new ToolStripMenuItem("Start with Windows", null, (_, _) => StartupRegistration.Set(!StartupRegistration.IsEnabled));
        optionsItem = new ToolStripMenuItem("Settings", null, (_, _) => ShowSettings());
        // Hidden when updates aren't configured.
        updateItem = new ToolStripMenuItem("Check for updates", null, (_, _) => UpdateItemClicked()) { Visible = Updater.Configured };
        exitItem    = new ToolStripMenuItem("Exit", null, (_, _) => Exit());

        menu.Items.AddRange(new ToolStripItem[]
        {
            captureItem, fullItem, lastItem, scrollItem,
            new ToolStripSeparator(),
            recentItem, folderItem, clickablePinsItem, closePinsItem,
            new ToolStripSeparator(),
            shortcutsItem, startupItem, optionsItem, updateItem, exitItem,
        });

        // Tighter than the defaults, which are built around icon-weight toolbars.
        foreach (var item in menu.Items.OfType<ToolStripMenuItem>())
            item.Padding = new Padding(4, 5, 4, 5);

        // Icons regenerate for the monitor the menu opens on: the tray can move between displays at a
        // different scale, and a copy made at startup would stay at the old size from then on.
        menu.Opening += (_, _) =>
        {
            RefreshMenuIcons();
            // "Make pins clickable" appears only when at least one pin is click-through; "Close
            // all pins" appears whenever any pin is open.
            clickablePinsItem.Visible = pins.Any(p => p.ClickThrough);
            closePinsItem.Visible = pins.Count > 0;
        };

        ModernMenuRenderer.Attach(menu);
        ModernMenuRenderer.Attach(recentItem.DropDown);
        return menu;
    }

    /// <summary>
    /// Renders each menu item's glyph at the scale and theme in force right now — at open time, so a
    /// disconnected or re-scaled display is always covered.
    /// </summary>
    void RefreshMenuIcons()
    {
        // Scales the 16-pixel base size to the menu's DPI: 16 * 144 / 96 = 24 pixels at 144 DPI,
        // and 20 at 120 DPI.
        int size = (int)Math.Round(16 * Dpi.Of(menu) / 96.0);
        menu.ImageScalingSize = new Size(size, size);

        // High contrast uses the system menu text colour; otherwise the glyph is near-white for
        // dark mode and near-black for light mode.
        var color = SystemTheme.HighContrast ? SystemColors.MenuText
            : SystemTheme.Dark ? Color.FromArgb(240, 240, 240)
            : Color.FromArgb(32, 32, 32);

        // Each menu item gets a copy owned by it: disposing one must not yank an icon out from
        // under an item that is about to be drawn with it.
        void SetIcon(ToolStripMenuItem item, Icons.Glyph glyph)
        {
            var old = item.Image;
            item.Image = Icons.Render(glyph, size, color);
            // The old image is disposed only after the item has its new one, so the item never
            // points at a disposed bitmap.
            old?.Dispose();
        }

        SetIcon(captureItem, Icons.Capture);
        SetIcon(fullItem, Icons.Monitor);
        SetIcon(lastItem, Icons.Repeat);
        SetIcon(scrollItem, Icons.ScrollCapture);
        SetIcon(recentItem, Icons.Clock);
        SetIcon(folderItem, Icons.Folder);
        SetIcon(optionsItem, Icons.Gear);
        SetIcon(shortcutsItem, Icons.Keyboard);
        SetIcon(updateItem, Icons.Update);

        // Read from the registration itself each time the menu opens, so a change made elsewhere
        // still shows.
        startupItem.Checked = StartupRegistration.IsEnabled;
        SetIcon(exitItem, Icons.Power);
    }

    void FillRecentUploads()
    {
        // Clear alone removes items without disposing them, so the old items and their submenus
        // are disposed first.
        foreach (var item in recentItem.DropDownItems.Cast<ToolStripItem>().ToArray()) item.Dispose();
        recentItem.DropDownItems.Clear();

        // Drop expired uploads, so links that no longer work don't pile up.
        if (Settings.Uploads.RemoveAll(u => u.Expired) > 0) Settings.Save();

        if (Settings.Uploads.Count == 0)
        {
            recentItem.DropDownItems.Add(new ToolStripMenuItem("No uploads yet") { Enabled = false });
            return;
        }

        // Upload inserts at index 0, so the list runs newest first and this shows the ten most
        // recent of up to 25 kept.
        foreach (var record in Settings.Uploads.Take(10))
        {
            string url = record.Url;
            // A record with no expiry time is a permanent link.
            string when = record.Expires is { } at ? "deletes in " + Remaining(at) : "permanent";
            string shortUrl = url.Split('#')[0].Replace("https://", "");
            var item = new ToolStripMenuItem($"{record.Time:MMM d, HH:mm}   {shortUrl}")
            {
                ShortcutKeyDisplayString = when,
                Padding = new Padding(4, 4, 4, 4),
            };
            item.DropDownItems.Add(new ToolStripMenuItem("Copy link", null, (_, _) =>
            {
                if (TrySetClipboardText(url))
                    Notify("Link copied", "Only people with this link can open it.", () =>
                        ImageOutput.OpenUrl(url));
            }));
            item.DropDownItems.Add(new ToolStripMenuItem("Open in browser", null, (_, _) =>
                ImageOutput.OpenUrl(url)));
            // Deleting is offered only when the upload returned a delete token.
            if (!string.IsNullOrEmpty(record.DeleteToken))
            {
                item.DropDownItems.Add(new ToolStripSeparator());
                item.DropDownItems.Add(new ToolStripMenuItem("Delete now", null, (_, _) => DeleteUpload(record)));
            }
            foreach (var sub in item.DropDownItems.OfType<ToolStripMenuItem>())
                sub.Padding = new Padding(4, 4, 4, 4);
            item.DropDown.Renderer = new ModernMenuRenderer();
            ModernMenuRenderer.Attach(item.DropDown);
            recentItem.DropDownItems.Add(item);
        }
        recentItem.DropDownItems.Add(new ToolStripSeparator());
        recentItem.DropDownItems.Add(new ToolStripMenuItem("Clear history", null, (_, _) => { Settings.Uploads.Clear(); Settings.Save(); }) { Padding = new Padding(4, 4, 4, 4) });
    }

    async void DeleteUpload(UploadRecord record)
    {
        try
        {
            // The record leaves the history only after the remote delete succeeds; on failure it
            // stays and the error message is shown.
            await Uploader.DeleteAsync(record);
            Settings.Uploads.Remove(record);
            Settings.Save();
            Notify("Link deleted", "The file is gone from fortefile.com, and the link no longer works.");
        }
        catch (Exception ex)
        {
            Notify("Couldn't delete the link", ex.Message, error: true);
        }
    }

    public void ApplySettings()
    {
        // All three hotkeys are registered together, and OnHotkey matches a press against the same
        // three settings.
        hook.SetHotkeys(new[] { Settings.HotkeyCapture, Settings.HotkeyFullScreen, Settings.HotkeyLastRegion });

        // Keys.None means the action is unassigned, so no shortcut text is shown beside it.
        captureItem.ShortcutKeyDisplayString = Settings.HotkeyCapture == Keys.None ? "" : HotkeyText.Format(Settings.HotkeyCapture);
        fullItem.ShortcutKeyDisplayString    = Settings.HotkeyFullScreen == Keys.None ? "" : HotkeyText.Format(Settings.HotkeyFullScreen);
        lastItem.ShortcutKeyDisplayString    = Settings.HotkeyLastRegion == Keys.None ? "" : HotkeyText.Format(Settings.HotkeyLastRegion);

        // A SyncNode server named in the settings (a test server, say) replaces the default one.
        if (!string.IsNullOrWhiteSpace(Settings.SyncNodeServer))
            SyncNodeClient.Base = Settings.SyncNodeServer!.Trim().TrimEnd('/');

        // The tray tooltip includes the capture hotkey, so it is refreshed here. ScheduleUpdates
        // restarts the timer to follow any changed update options.
        RefreshUpdateState();
        ScheduleUpdates();
    }

    void OnUserPreferenceChanged(object? sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
    {
        // The work is marshalled to the UI thread, and the new renderers pick up the refreshed
        // theme colours.
        invoker.BeginInvoke(() =>
        {
            SystemTheme.Refresh();
            menu.Renderer = new ModernMenuRenderer();
            recentItem.DropDown.Renderer = new ModernMenuRenderer();
        });
    }

    void OnHotkey(Keys keys)
    {
        // Keys are tested in order, so if two settings share a key, the region capture wins.
        if (keys == Settings.HotkeyCapture) StartCapture();
        else if (keys == Settings.HotkeyFullScreen) CaptureFullScreen();
        else if (keys == Settings.HotkeyLastRegion) StartCapture(useLastRegion: true);
    }

    void Delayed(Action action)
    {
        // A one-shot timer that disposes itself on its first tick, running the action once about
        // 220 ms later on the UI thread. Menu and tray clicks use it so their menu has time to
        // close before the screen is grabbed.
        var t = new System.Windows.Forms.Timer { Interval = 220 };
        t.Tick += (_, _) => { t.Dispose(); action(); };
        t.Start();
    }

    // -------------------------------------------------------------- capture

    public void StartCapture(bool useLastRegion = false, bool scrolling = false)
    {
        if (scrollCapturing) return;
        // A repeated request brings the open overlay forward instead of starting a second one.
        if (overlay != null) { overlay.Activate(); return; }

        // The whole virtual screen across all monitors. Its origin is negative when a monitor sits
        // left of or above the primary one.
        var bounds = SystemInformation.VirtualScreen;
        Bitmap backdrop;
        try
        {
            // This frozen image is taken before the overlay opens and becomes the overlay's
            // backdrop.
            backdrop = ScreenCapture.Capture(bounds, Settings.CaptureCursor);
        }
        catch (Exception ex)
        {
            Notify("Screenshot failed", ex.Message, error: true);
            return;
        }

        var windows = Settings.DetectWindows ? ScreenCapture.GetWindowRects() : new List<Rectangle>();

        Rectangle? initial = useLastRegion ? LastRegionWithin(bounds) : null;

        var o = new CaptureOverlay(this, backdrop, bounds, windows, initial);
        if (scrolling) o.PickForScrolling();
        ShowOverlay(o);
    }

    /// <summary>The remembered region, or null when none is saved or it doesn't fit in bounds.</summary>
    internal static Rectangle? LastRegionWithin(Rectangle bounds)
    {
        var r = Settings.LastRegion;                                  // saved as x, y, width, height
        // A saved region is reused only if it still fits on the current screens. A region on a
        // monitor that has since been unplugged falls outside, and the overlay opens with no
        // initial selection.
        if (r != null && r.Length == 4)
        {
            var rect = new Rectangle(r[0], r[1], r[2], r[3]);
            if (bounds.Contains(rect)) return rect;
        }
        return null;
    }

    /// <summary>
    /// One capture without the tray icon, for "LiteShot capture|last|full"; the process ends with
    /// it. A leading "--", "-" or "/" and the case are ignored. Under Mono the X11 clipboard
    /// empties when the process ends; the saved file is what lasts.
    /// </summary>
    public static void RunOnce(string mode)
    {
        try
        {
            switch (mode.TrimStart('-', '/').ToLowerInvariant())
            {
                case "capture" or "region": RunOnceArea(useLastRegion: false); break;
                case "last" or "lastregion": RunOnceArea(useLastRegion: true); break;
                case "full" or "fullscreen": RunOnceFull(); break;
                default:
                    const string usage = "Usage: LiteShot [capture|last|full]";
                    Console.Error.WriteLine(usage);
                    Environment.ExitCode = 2;
                    MessageBox.Show(usage, "LiteShot", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    break;
            }
        }
        catch (Exception ex)
        {
            Program.Log(ex);
            Environment.ExitCode = 1;
            MessageBox.Show(ex.Message, "Screenshot failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>The overlay on a frozen screen, as StartCapture opens it, without a host.</summary>
    static void RunOnceArea(bool useLastRegion)
    {
        var bounds = SystemInformation.VirtualScreen;
        var backdrop = ScreenCapture.Capture(bounds, Settings.CaptureCursor);
        var windows = Settings.DetectWindows ? ScreenCapture.GetWindowRects() : new List<Rectangle>();
        Rectangle? initial = useLastRegion ? LastRegionWithin(bounds) : null;
        Application.Run(new CaptureOverlay(null, backdrop, bounds, windows, initial));
    }

    /// <summary>CaptureFullScreen without balloons: a failure reaches RunOnce.</summary>
    static void RunOnceFull()
    {
        using var shot = ScreenCapture.Capture(SystemInformation.VirtualScreen, Settings.CaptureCursor);
        if (Settings.HidePersonalInfo)
        {
            var keywords = Settings.RedactKeywords.ToList();
            // If blurring fails, the screenshot is neither saved nor copied.
            Task.Run(() => PersonalInfo.BlurAsync(shot, keywords)).GetAwaiter().GetResult();
        }
        ImageOutput.SaveToFolder(shot);
        ImageOutput.CopyToClipboard(shot);
    }

    void ShowOverlay(CaptureOverlay o)
    {
        overlay = o;
        // Clearing overlay on close lets the next StartCapture open a new one. The collection is
        // posted so it runs after the close has finished.
        o.FormClosed += (_, _) =>
        {
            overlay = null;
            // The capture just touched a lot of pixels; let them go rather than sitting in a
            // generation-2 heap until the next collection happens on its own.
            invoker.BeginInvoke(() => GC.Collect());
        };
        o.Show();
    }

    /// <summary>Records the chosen area and scrolls a page as the screenshot overlay runs scrolling capture.</summary>
    public async void StartScrollCapture(Rectangle area)
    {
        if (scrollCapturing) return;
        // Set before the first await, so a second request arriving during the scroll is turned
        // away.
        scrollCapturing = true;
        ScrollCapture.Result result;
        try
        {
            result = await ScrollCapture.RunAsync(area);
        }
        catch (Exception ex)
        {
            Notify("Scrolling capture failed", ex.Message, error: true);
            // The finally block still clears the flag. Returning here also means result is always
            // assigned when the code below runs.
            return;
        }
        finally
        {
            scrollCapturing = false;
        }
        try
        {
            ShowOverlay(CaptureOverlay.ForPage(this, result.Page, area, result.Backdrop,
                                               SystemInformation.VirtualScreen, result.Note));
        }
        catch (Exception ex)
        {
            Notify("Scrolling capture failed", ex.Message, error: true);
        }
        finally
        {
            // The page and backdrop are disposed here whether or not the overlay was created.
            result.Page.Dispose();
            result.Backdrop.Dispose();
        }
    }

    // -------------------------------------------------------------- capture actions

    async void CaptureFullScreen()
    {
        try
        {
            string path;
            // The using block disposes the shot on every path, including the early return when
            // blurring fails.
            using (var shot = ScreenCapture.Capture(SystemInformation.VirtualScreen, Settings.CaptureCursor))
            {
                if (Settings.HidePersonalInfo)
                {
                    // The background task gets a copy of the keyword list, not the live setting.
                    var keywords = Settings.RedactKeywords.ToList();
                    // If blurring fails, the screenshot is neither saved nor copied.
                    try { await Task.Run(() => PersonalInfo.BlurAsync(shot, keywords)); }
                    catch (Exception ex) { Notify("Personal info wasn't hidden", ex.Message, error: true); return; }
                }
                path = ImageOutput.SaveToFolder(shot);
                ImageOutput.CopyToClipboard(shot);
                NotifySaved(path);
            }
        }
        catch (Exception ex)
        {
            Notify("Screenshot failed", ex.Message, error: true);
        }
    }

    public void RememberRegion(Rectangle screenRect)
    {
        // Stored as x, y, width, height, the order StartCapture reads back.
        Settings.LastRegion = [screenRect.X, screenRect.Y, screenRect.Width, screenRect.Height];
        Settings.Save();
    }

    /// <summary>How much of a countdown is left, in a form readable next to a menu item.</summary>
    static string Remaining(DateTime expires)
    {
        var left = expires - DateTime.Now;
        // Rounds up. 90 minutes left is 1.5 hours, shown as "2 h"; 20.3 minutes is shown as "21
        // min". A time already past gives negative minutes, raised to "1 min".
        return left.TotalHours >= 1 ? $"{Math.Ceiling(left.TotalHours)} h"
             : $"{Math.Max(1, Math.Ceiling(left.TotalMinutes))} min";
    }

    // -------------------------------------------------------------- using the result

    public async void Upload(Bitmap image, UploadKind kind, string? shareTemplate)
    {
        byte[] png;
        // The bitmap is disposed once it is encoded, so callers hand it over and must not use it
        // afterwards.
        using (image) png = ImageOutput.ToPng(image);

        // A search can't open an encrypted link (its key sits in the fragment Lens never sees), so
        // it uploads unencrypted and is kept for an hour.
        bool forSearch = kind == UploadKind.Search;
        string lifetime = forSearch ? "1h" : Uploader.Normalize(Settings.UploadLifetime);
        Notify("Uploading…",
               forSearch
                   ? "For the search, this upload isn't encrypted. It deletes itself after an hour."
                   : $"Encrypted on your PC. The link deletes itself after {Uploader.Describe(lifetime)}.");

        // Counted before the first await and decremented in finally, so Busy sees the upload for
        // its whole duration.
        uploadsInFlight++;
        try
        {
            var result = await Uploader.UploadAsync(png, lifetime, encrypt: !forSearch);
            string url = result.Url;
            Settings.Uploads.Insert(0, new UploadRecord
            {
                Url = url, Time = DateTime.Now,
                Expires = result.Expires, Id = result.Id, DeleteToken = result.DeleteToken,
            });
            // Keeps at most 25 records; with 26, RemoveRange(25, 1) drops the oldest.
            if (Settings.Uploads.Count > 25) Settings.Uploads.RemoveRange(25, Settings.Uploads.Count - 25);
            Settings.Save();
            // The link is copied for every kind, search and share included; the balloon says so only
            // when the clipboard took it.
            bool copied = TrySetClipboardText(url);

            switch (kind)
            {
                case UploadKind.Search:
                    ImageOutput.OpenUrl("https://lens.google.com/uploadbyurl?url=" + Uri.EscapeDataString(url));
                    break;
                case UploadKind.Share when shareTemplate != null:
                    // The template's {0} receives the escaped url.
                    ImageOutput.OpenUrl(string.Format(shareTemplate, Uri.EscapeDataString(url)));
                    break;
                default:
                    Notify((copied ? "Link copied" : "Uploaded") + " · deletes in " + Uploader.Describe(lifetime),
                           "Encrypted. Only people with this link can open it.", () => ImageOutput.OpenUrl(url));
                    break;
            }
        }
        catch (Exception ex)
        {
            string fallback = " The screenshot was copied to the clipboard instead.";
            try
            {
                // The image was already disposed, so the fallback copy is rebuilt from the PNG
                // bytes. A failure there only drops the clipboard line, so the upload error is
                // still reported.
                using var ms = new MemoryStream(png);
                using var img = new Bitmap(ms);
                ImageOutput.CopyToClipboard(img);
            }
            catch { fallback = ""; }
            Notify("Upload failed", ex.Message + fallback, error: true);
        }
        finally
        {
            uploadsInFlight--;
        }
    }

    public async void RunAi(Bitmap image, AiKind kind, string prompt)
    {
        // Without a key this method still owns the image, so it disposes it and opens settings on
        // page 3.
        if (!AiService.HasKey)
        {
            image.Dispose();
            Notify("Connect SyncNode first", "Add your SyncNode API key to use AI editing and video.",
                null, false, true);
            ShowSettings(3);
            return;
        }

        var cts = new CancellationTokenSource();
        var model = AiService.ModelFor(kind);
        var card = new AiProgressForm(kind == AiKind.Edit ? "Editing with AI" : "Making a video",
                                      model.Label, cts);
        card.Show();
        // Progress posts reports to the UI thread that created it. The check skips reports that
        // arrive after the card has closed.
        var progress = new Progress<string>(s => { if (!card.IsDisposed) card.SetStatus(s); });

        try
        {
            if (kind == AiKind.Edit)
            {
                var result = await AiService.EditAsync(image, prompt, progress, cts.Token);
                var editor = new AiResultForm(this, image, result, prompt);
                // Cleared so the finally block doesn't dispose the bitmap the editor now holds.
                image = null!; // ownership moved to the editor
                editor.Show();
                editor.Activate();
            }
            else
            {
                string path = await AiService.VideoAsync(image, prompt, progress, cts.Token);
                // A clipboard failure is ignored; the video still opens and the balloon still
                // shows.
                try { Clipboard.SetFileDropList(new StringCollection { path }); } catch { /* ignore */ }
                ImageOutput.OpenUrl(path);
                Notify("Video ready",
                    Path.GetFileName(path) + " is saved and copied — paste it anywhere. Click to show it in the folder.",
                    () => ImageOutput.RevealInExplorer(path), force: true);
            }
        }
        catch (OperationCanceledException) { /* closed the card */ }
        catch (Exception ex)
        {
            Notify(kind == AiKind.Edit ? "AI edit failed" : "Video failed",
                   AiService.Friendly(ex), error: true);
        }
        finally
        {
            // Runs on every path: closes the card if still open, disposes the image unless it was
            // handed off, and releases the token source.
            if (!card.IsDisposed) card.Close();
            image?.Dispose();
            cts.Dispose();
        }
    }

    public void AskAi(Bitmap image)
    {
        // Like RunAi, the image is disposed here when there is no key; otherwise it goes to the
        // form.
        if (!AiService.HasKey)
        {
            image.Dispose();
            Notify("Connect SyncNode first", "Add your SyncNode API key to ask AI about your screenshots.",
                null, false, true);
            ShowSettings(3);
            return;
        }
        var form = new AskAiForm(image, null);
        form.Show();
        form.Activate();
    }

    public void Pin(Bitmap image, Point screenLocation)
    {
        var pin = new PinForm(image, screenLocation);
        pins.Add(pin);
        // Removing the pin on close keeps the list limited to open pins for the menu and
        // CloseAllPins.
        pin.FormClosed += (_, _) => pins.Remove(pin);
        pin.Show();
        pin.Activate();
    }

    public void CloseAllPins()
    {
        // Loops over a copy because each Close raises FormClosed, which removes the pin from the
        // live list.
        foreach (var pin in pins.ToArray()) pin.Close();
    }

    public async void Ocr(Bitmap image)
    {
        try
        {
            string text;
            // The using block disposes the image only after recognition has finished.
            using (image) text = await OcrService.RecognizeAsync(image);
            if (string.IsNullOrWhiteSpace(text))
            {
                Notify("No text found", "LiteShot couldn't recognize any text in that area.");
                return;
            }
            // Success is reported only when the clipboard took the text, and the balloon shows at
            // most 180 characters.
            if (TrySetClipboardText(text))
                Notify("Text copied", text.Length > 180 ? text[..180] + "…" : text);
        }
        catch (Exception ex)
        {
            Notify("Text recognition failed", ex.Message, error: true);
        }
    }

    /// <summary>
    /// Puts text on the clipboard, briefly retrying past whatever else is holding it. Returns false
    /// when it couldn't get it.
    /// </summary>
    static bool TrySetClipboardText(string text)
    {
        try
        {
            // Retries up to 10 times, 100 ms apart, for about a second, before giving up and
            // returning false.
            Clipboard.SetDataObject(text, copy: true, retryTimes: 10, retryDelay: 100);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void NotifySaved(string path) => Notify("Screenshot saved",
        Path.GetFileName(path) + " — click to show it in the folder.", () => ImageOutput.RevealInExplorer(path));

    public void Notify(string title, string text, Action? onClick = null, bool error = false,
                       bool force = false)
    {
        // Errors and forced messages appear even with notifications turned off.
        if (!Settings.ShowNotifications && !error && !force) return;
        // Empty text becomes a single space because ShowBalloonTip rejects empty text.
        tray.ShowBalloonTip(5000, title, string.IsNullOrEmpty(text) ? " " : text,
                            error ? ToolTipIcon.Warning : ToolTipIcon.None);
        // A new balloon replaces the click action of any previous one. Set after showing it,
        // because Mono closes the previous balloon inside ShowBalloonTip, which drops the action.
        balloonClick = onClick;
    }

    public void ShowSettings(int page = 0)
    {
        // Only one settings window exists; an open one switches to the requested page and comes
        // forward.
        if (settingsForm is { IsDisposed: false })
        {
            settingsForm.ShowPageAt(page);
            settingsForm.Activate();
            return;
        }
        settingsForm = new SettingsForm(this, page);
        settingsForm.FormClosed += (_, _) => settingsForm = null;
        settingsForm.Show();
        settingsForm.Activate();
    }

    // -------------------------------------------------------------- updates

    internal static string TrayText()
    {
        string text = Settings.HotkeyCapture == Keys.None
            ? "LiteShot" : $"LiteShot — {HotkeyText.Format(Settings.HotkeyCapture)} to capture";
        // Appends a note when Updater.Newer holds a version.
        if (Updater.Newer != null) text += " · update available";
        // NotifyIcon.Text throws at 64 characters or more.
        return text.Length < 64 ? text : text[..62] + "…";
    }

    /// <summary>Keeps the update item, the tray tooltip and the settings panel agreeing.</summary>
    void RefreshUpdateState()
    {
        var newer = Updater.Newer;
        // The item is disabled during a check so the user can't start a second one.
        updateItem.Enabled = !checking;
        updateItem.Text = checking ? "Checking for updates…"
            : newer != null ? $"Update to {newer}…" : "Check for updates";
        tray.Text = TrayText();
        settingsForm?.RefreshUpdates();
    }

    void ScheduleUpdates()
    {
        updateTimer.Stop();
        // Nothing is scheduled when both update options are off or updates aren't configured.
        if ((!Settings.AutoUpdate && !Settings.CheckForUpdates) || !Updater.Configured) return;
        updateTimer.Interval = (int)TimeSpan.FromMinutes(2).TotalMilliseconds; // soon after starting
        updateTimer.Start();
    }

    async void UpdateTick()
    {
        // The first tick fires after two minutes and switches the interval to six hours for later
        // ticks.
        updateTimer.Interval = (int)TimeSpan.FromHours(6).TotalMilliseconds; // then every few hours
        // The updating flag prevents overlap, because one run can wait on Busy for a long time.
        if (updating || (!Settings.AutoUpdate && !Settings.CheckForUpdates)) return;
        updating = true;
        try
        {
            var seen = Settings.LatestVersion; // what a previous check found
            var info = await CheckForUpdatesAsync();
            if (info == null) return;

            if (!Settings.AutoUpdate)
            {
                // Offer once per release.
                if (info.Version.ToString() != seen) AnnounceUpdate(info);
                return;
            }

            // The download runs on a pool thread, off the UI thread.
            string file = await Task.Run(() => Updater.DownloadAsync(info, Updater.IsInstalled, null, default));

            // Don't yank the app out from under someone in the middle of something.
            while (Busy) await Task.Delay(TimeSpan.FromSeconds(30));
            // Read again after the wait, which can be long, so turning automatic updates off in
            // the meantime stops the install.
            if (Settings.AutoUpdate) InstallUpdate(info, file);
        }
        catch (Exception ex)
        {
            Program.Log(ex);   // updating never interferes with the app
        }
        finally
        {
            updating = false;
        }
    }

    /// <summary>Checks now, keeping the update item and the tray tooltip current meanwhile.</summary>
    public async Task<UpdateInfo?> CheckForUpdatesAsync()
    {
        checking = true;
        RefreshUpdateState();
        try
        {
            return await Updater.CheckNowAsync();
        }
        finally
        {
            // Reset in finally so a failed check doesn't leave the menu item disabled.
            checking = false;
            RefreshUpdateState();
        }
    }

    async void UpdateItemClicked()
    {
        // An update that is already known skips the check and opens the update page.
        if (Updater.Newer != null) { ShowSettings(4); return; }
        try
        {
            var info = await CheckForUpdatesAsync();
            if (info != null) AnnounceUpdate(info);
            else Notify("You're up to date", $"LiteShot {Updater.CurrentVersion} is the latest version.", force: true);
        }
        catch (Exception ex)
        {
            Notify("Couldn't check for updates", Updater.Describe(ex), error: true);
        }
    }

    void AnnounceUpdate(UpdateInfo info)
    {
        string? notes = Brief(info.Notes);
        Notify($"LiteShot {info.Version} is available", notes != null ? notes + " Click to install it."
            : "Click to see what's new and install it.",
            () => ShowSettings(4), force: true);
    }

    /// <summary>Installs the downloaded release and restarts into it.</summary>
    public void InstallUpdate(UpdateInfo release, string file)
    {
        // The notes are saved for the next launch, whose "updated" balloon shows them when
        // NotesVersion matches.
        Settings.NotesVersion = release.Version.ToString();
        Settings.Notes = release.Notes.Trim();
        Settings.Save();
        // If the install fails, the app keeps running and reports the error instead of exiting.
        try { Updater.Install(file, Environment.ProcessPath); }
        catch (Exception ex) { Notify("Couldn't install the update", ex.Message, error: true); return; }
        Exit();
    }

    // -------------------------------------------------------------- exit

    void Exit()
    {
        // The timer and the system event are stopped first so nothing new starts during teardown.
        updateTimer.Stop();
        Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        hook.Dispose();
        // The waits are unregistered before their handles are disposed.
        captureWait?.Unregister(null);
        exitWait?.Unregister(null);
        captureSignal.Dispose();
        exitSignal.Dispose();
        CloseAllPins();
        overlay?.Close();
        settingsForm?.Close();
        // The icon is hidden before disposal, then ExitThread ends the message loop.
        tray.Visible = false;
        tray.Dispose();
        ExitThread();
    }
}
