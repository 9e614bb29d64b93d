/*
 * Runs the app's tray session: it builds the tray icon and its themed menu, installs the global
 * hotkeys, and waits on two named events so a second launch can ask for a capture or an exit.
 * Every capture trigger (hotkey, left click, menu item or that event) ends in StartCapture or
 * CaptureFullScreen, and public methods such as Upload, RunAi, Pin, Ocr and RememberRegion take
 * over once an image or region exists. Settings live in the shared AppSettings.Current and are
 * saved right after each change. Notify drives the one balloon and its single pending click
 * action. Callbacks from other threads reach the UI thread through the hidden invoker control, and
 * Exit unhooks and disposes everything before ending the message loop.
 */
using LiteShot.Overlay;
using Microsoft.Win32;

namespace LiteShot;

/// The tray icon, the global hotkeys, and the capture workflow.
internal sealed class TrayApp : ApplicationContext
{
    /// <summary>
    /// Set by the constructor, so the most recently built instance is the one other code reaches
    /// here.
    /// </summary>
    public static TrayApp? Instance { get; private set; }
    /// <summary>
    /// Hidden control used only for its window handle: thread-pool waits and system events call
    /// BeginInvoke on it to run on the UI thread, and the keyboard hook is given it too.
    /// </summary>
    private readonly Control invoker = new();
    private static AppSettings Settings => AppSettings.Current;

    /// The app icon, cached at its own size so every window shares one handle.
    public static Icon AppIcon { get; } = LoadIcon();

    private readonly NotifyIcon tray;
    private readonly ContextMenuStrip menu;
    private readonly KeyboardHook hook;
    private readonly EventWaitHandle captureSignal;
    private readonly EventWaitHandle exitSignal;
    /// <summary>
    /// Registrations for the two named events; Exit unregisters them before disposing the handles
    /// they wait on.
    /// </summary>
    private readonly RegisteredWaitHandle captureWait, exitWait;
    private ToolStripMenuItem captureItem = null!, fullItem = null!, lastItem = null!;
    private ToolStripMenuItem recentItem = null!, folderItem = null!;
    private ToolStripMenuItem optionsItem = null!, exitItem = null!;
    private ToolStripMenuItem shortcutsItem = null!, startupItem = null!;
    private CaptureOverlay? overlay;
    private SettingsForm? settingsForm;
    /// <summary>
    /// Action for the balloon now showing. It is cleared on click or on close, so it can fire at
    /// most once.
    /// </summary>
    private Action? balloonClick;
    /// <summary>
    /// Open pin windows; each removes itself when closed.
    /// </summary>
    private readonly List<PinForm> pins = [];
    /// <summary>
    /// UI-thread timer: the first tick comes 2 minutes after scheduling, and later ticks come every
    /// 6 hours.
    /// </summary>
    private readonly System.Windows.Forms.Timer updateTimer = new();
    /// <summary>
    /// Guards against a second tick starting while a check, download or busy-wait is still
    /// awaiting.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Number of uploads still running; Busy reads it so an update never installs in the middle of
    /// an upload.
    /// </summary>
    private int uploadsInFlight;

    /// <summary>
    /// The greeting depends on the flags. A just-finished update wins. Failed hotkeys come next.
    /// The welcome appears on a manual launch or on the very first run.
    /// </summary>
    public TrayApp(bool launchedAtStartup, bool justUpdated = false)
    {
        Instance = this;
        invoker.CreateControl(); // give it a window handle so we can marshal to the UI thread
        hook = new KeyboardHook(invoker);
        hook.Pressed += OnHotkey;
        menu = BuildMenu();

        // Builds a separate small-size icon from the cached AppIcon for the notification area.
        tray = new NotifyIcon
        {
            Icon = new Icon(AppIcon, SystemInformation.SmallIconSize),
            Text = "LiteShot",
            ContextMenuStrip = menu,
            Visible = true,
        };
        // Right-click shows the menu (default behavior). A left click starts capturing.
        tray.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) Delayed(() => StartCapture());
        };
        // The action is taken and cleared before it runs, so a Notify inside it can set a new
        // action without that action being wiped.
        tray.BalloonTipClicked += (_, _) =>
        {
            var action = balloonClick;
            balloonClick = null;
            action?.Invoke();
        };
        // A balloon that closes without a click leaves no action behind for the next one.
        tray.BalloonTipClosed += (_, _) => balloonClick = null;

        // Watch for a second launch sending us a capture or exit request.
        captureSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\LiteShot.CaptureRequest.6A1F");
        // Auto-reset and not run-once, so each signal from another launch starts one capture. The
        // callback runs on a pool thread, so it is marshaled through invoker.
        captureWait = ThreadPool.RegisterWaitForSingleObject(captureSignal,
            (_, _) => invoker.BeginInvoke(() => StartCapture()), null, -1, false);
        exitSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\LiteShot.ExitRequest.6A1F");
        // Run-once, because Exit tears down the wait and the handle it uses.
        exitWait = ThreadPool.RegisterWaitForSingleObject(exitSignal,
            (_, _) => invoker.BeginInvoke(Exit), null, -1, executeOnlyOnce: true);

        // Static event that holds a reference to this instance; Exit removes the handler.
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;

        // The timer only starts once ScheduleUpdates runs, which ApplySettings calls.
        updateTimer.Tick += (_, _) => AutoUpdateTick();
        Updater.CleanUp();

        // Register the start-at-login entry, or correct a stale one.
        if (!Settings.FirstRunShown) StartupRegistration.Set(true);
        else StartupRegistration.Refresh();

        // Installs the hotkeys, shortcut labels, tray tooltip and update schedule before the
        // greeting code reads hook.IsInstalled.
        ApplySettings();
        if (justUpdated)
            Notify("LiteShot updated", $"You're on version {Updater.CurrentVersion}.", force: true);
        else if (!hook.IsInstalled)
            Notify("Hotkeys unavailable",
                   "LiteShot couldn't register its keyboard shortcuts. Use the tray icon to take screenshots.",
                   error: true);
        else if (!launchedAtStartup || !Settings.FirstRunShown)
            Notify("LiteShot is running",
                   $"Press {HotkeyText.Format(Settings.HotkeyCapture)} to take a screenshot, or click the tray icon. Change the key under Change shortcuts in the tray menu.",
                   force: true);

        // Set only after the greeting is chosen, so the first run gets the welcome even when
        // started at login.
        Settings.FirstRunShown = true;
        Settings.Save();
    }

    /// <summary>
    /// Falls back to the stock application icon when the embedded resource is missing.
    /// </summary>
    private static Icon LoadIcon()
    {
        using var stream = typeof(TrayApp).Assembly.GetManifestResourceStream("LiteShot.app.ico");
        return stream is not null ? new Icon(stream) : SystemIcons.Application;
    }

    // ---- Menu ------------------------------------------------------------

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip { Renderer = new ModernMenuRenderer() };
        // Menu actions go through Delayed so the menu has faded before the screen is grabbed.
        captureItem = new ToolStripMenuItem("Take screenshot", null, (_, _) => Delayed(() => StartCapture()));
        captureItem.Font = new Font(captureItem.Font, FontStyle.Bold);
        fullItem = new ToolStripMenuItem("Capture full screen", null, (_, _) => Delayed(CaptureFullScreen));
        lastItem = new ToolStripMenuItem("Capture last area", null, (_, _) => Delayed(() => StartCapture(useLastRegion: true)));
        recentItem = new ToolStripMenuItem("Recent uploads");
        // Placeholder that keeps the submenu non-empty until FillRecentUploads rebuilds it each
        // time it opens.
        recentItem.DropDownItems.Add(new ToolStripMenuItem("No uploads yet") { Enabled = false });
        recentItem.DropDownOpening += (_, _) => FillRecentUploads();
        recentItem.DropDown.Renderer = new ModernMenuRenderer();
        folderItem = new ToolStripMenuItem("Open screenshots folder", null, (_, _) => ImageOutput.OpenFolder(Settings.SaveFolder));
        // The number is the page index passed to SettingsForm.
        shortcutsItem = new ToolStripMenuItem("Change shortcuts…", null, (_, _) => ShowSettings(1));
        // Toggles by reading the current registration. The checkmark is refreshed in
        // RefreshMenuIcons when the menu opens.
        startupItem = new ToolStripMenuItem("Start with Windows", null, (_, _) => StartupRegistration.Set(!StartupRegistration.IsEnabled));
        optionsItem = new ToolStripMenuItem("Settings", null, (_, _) => ShowSettings());
        exitItem = new ToolStripMenuItem("Exit", null, (_, _) => Exit());

        menu.Items.AddRange(new ToolStripItem[]
        {
            captureItem, fullItem, lastItem,
            new ToolStripSeparator(),
            recentItem, folderItem,
            new ToolStripSeparator(),
            shortcutsItem, startupItem, optionsItem, exitItem,
        });

        // OfType skips the separators, so only real items get the taller padding.
        foreach (var item in menu.Items.OfType<ToolStripMenuItem>())
            item.Padding = new Padding(4, 5, 4, 5);

        // Re-read the theme and repaint before the menu appears. It's cheap, and it catches
        // changes even when a notification was missed.
        menu.Opening += (_, _) => RefreshMenuIcons();

        ModernMenuRenderer.Attach(menu);
        ModernMenuRenderer.Attach(recentItem.DropDown);
        return menu;
    }

    /// Repaints the icons and resets the highlight to the current theme and DPI.
    private void RefreshMenuIcons()
    {
        // Scales the 16 px base icon to the menu's DPI; at 144 DPI, 16 × 144 / 96 = 24 px.
        var size = (int)Math.Round(16 * menu.DeviceDpi / 96f);
        menu.ImageScalingSize = new Size(size, size);

        // High contrast is checked first, so it wins over dark mode.
        var color = SystemTheme.HighContrast ? SystemColors.MenuText
                  : SystemTheme.Dark ? Color.FromArgb(240, 240, 240)
                  : Color.FromArgb(32, 32, 32);

        foreach (var (item, glyph) in new (ToolStripMenuItem, Icons.Glyph)[]
        {
            (captureItem, Icons.Capture), (fullItem, Icons.Monitor),
            (lastItem, Icons.Repeat), (recentItem, Icons.Clock),
            (folderItem, Icons.Folder), (optionsItem, Icons.Gear),
            (shortcutsItem, Icons.Keyboard), (exitItem, Icons.Power),
        })
        {
            // The previous bitmap is disposed after it is replaced, so reopening the menu doesn't
            // pile up images.
            var old = item.Image;
            item.Image = Icons.Render(glyph, size, color);
            old?.Dispose();
        }

        startupItem.Checked = StartupRegistration.IsEnabled;
    }

    private void FillRecentUploads()
    {
        // Clear alone would only detach the old entries and their nested submenus, so they are
        // disposed first.
        foreach (var item in recentItem.DropDownItems.OfType<ToolStripItem>().ToArray()) item.Dispose();
        recentItem.DropDownItems.Clear();

        // Drops records that report themselves expired, and saves only when something was actually
        // removed.
        if (Settings.Uploads.RemoveAll(u => u.Expired) > 0) Settings.Save();

        if (Settings.Uploads.Count == 0)
        {
            recentItem.DropDownItems.Add(new ToolStripMenuItem("No uploads yet") { Enabled = false });
            return;
        }

        // Upload inserts newest first, so this shows the 10 most recent of at most 25 kept.
        foreach (var upload in Settings.Uploads.Take(10))
        {
            var url = upload.Url;
            var shown = url.Split('#')[0].Replace("https://", "");
            // A record with no expiry time is shown as permanent.
            var expiry = upload.Expires is { } when ? "deletes in " + Remaining(when) : "permanent";
            var entry = new ToolStripMenuItem($"{upload.Time:MMM d, HH:mm}   {shown}")
                { ShortcutKeyDisplayString = expiry };
            entry.Padding = new Padding(4);
            entry.DropDownItems.Add(new ToolStripMenuItem("Copy link", null, (_, _) =>
            {
                // The balloon only appears when the copy actually succeeded.
                if (!TrySetClipboardText(url)) return;
                Notify("Link copied", "Only people with this link can open it.", () => ImageOutput.OpenUrl(url));
            }));
            entry.DropDownItems.Add(new ToolStripMenuItem("Open in browser", null, (_, _) => ImageOutput.OpenUrl(url)));
            // Records with no delete token get no delete option.
            if (!string.IsNullOrEmpty(upload.DeleteToken))
            {
                entry.DropDownItems.Add(new ToolStripSeparator());
                entry.DropDownItems.Add(new ToolStripMenuItem("Delete now", null,
                    (_, _) => DeleteUpload(upload)));
            }
            foreach (var i in entry.DropDownItems.OfType<ToolStripMenuItem>())
                i.Padding = new Padding(4);
            entry.DropDown.Renderer = new ModernMenuRenderer();
            ModernMenuRenderer.Attach(entry.DropDown);
            recentItem.DropDownItems.Add(entry);
        }

        recentItem.DropDownItems.Add(new ToolStripSeparator());
        var clearItem = new ToolStripMenuItem("Clear history", null, (_, _) =>
        {
            Settings.Uploads.Clear();
            Settings.Save();
        });
        clearItem.Padding = new Padding(4);
        recentItem.DropDownItems.Add(clearItem);
    }

    /// <summary>
    /// Runs as async void, so every failure is caught here. The record leaves the history only
    /// after the remote delete succeeds.
    /// </summary>
    private async void DeleteUpload(UploadRecord record)
    {
        try
        {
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

    // ---- Hotkeys ---------------------------------------------------------

    public void ApplySettings()
    {
        // Keys.None means no key is assigned, which leaves an empty shortcut label.
        hook.SetHotkeys(Settings.HotkeyCapture, Settings.HotkeyFullScreen, Settings.HotkeyLastRegion);
        captureItem.ShortcutKeyDisplayString =
            Settings.HotkeyCapture == Keys.None ? "" : HotkeyText.Format(Settings.HotkeyCapture);
        fullItem.ShortcutKeyDisplayString =
            Settings.HotkeyFullScreen == Keys.None ? "" : HotkeyText.Format(Settings.HotkeyFullScreen);
        lastItem.ShortcutKeyDisplayString =
            Settings.HotkeyLastRegion == Keys.None ? "" : HotkeyText.Format(Settings.HotkeyLastRegion);
        tray.Text = Settings.HotkeyCapture == Keys.None
            ? "LiteShot"
            : "LiteShot — " + HotkeyText.Format(Settings.HotkeyCapture) + " to capture";
        // Restarting the schedule also restarts the 2-minute first delay.
        ScheduleUpdates();
    }

    /// <summary>
    /// May be raised off the UI thread, hence the marshaling. Fresh renderers pick up the refreshed
    /// theme.
    /// </summary>
    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // Dark mode, high contrast and the accent color all arrive as UserPreferenceChanged.
        invoker.BeginInvoke(() =>
        {
            SystemTheme.Refresh();
            menu.Renderer = new ModernMenuRenderer();
            recentItem.DropDown.Renderer = new ModernMenuRenderer();
        });
    }

    private void OnHotkey(Keys keys)
    {
        // If two actions share one key, the first match wins, in the order capture, full screen,
        // last area.
        if (keys == Settings.HotkeyCapture) StartCapture();
        else if (keys == Settings.HotkeyFullScreen) CaptureFullScreen();
        else if (keys == Settings.HotkeyLastRegion) StartCapture(useLastRegion: true);
    }

    /// Brief pause after clicking the menu so it finishes fading out before we grab the screen.
    private void Delayed(Action action)
    {
        // One-shot: the timer disposes itself on its first tick, and since it is a WinForms timer
        // the action runs on the UI thread.
        var timer = new System.Windows.Forms.Timer { Interval = 220 };
        timer.Tick += (_, _) => { timer.Dispose(); action(); };
        timer.Start();
    }

    // ---- Capture ----------------------------------------------------------

    public void StartCapture(bool useLastRegion = false)
    {
        // Only one overlay at a time; a second request brings the open one to the front.
        if (overlay is not null)
        {
            overlay.Activate();
            return;
        }

        // The virtual screen spans every monitor, and its origin can be negative when a monitor
        // sits left of or above the primary one.
        var bounds = SystemInformation.VirtualScreen;
        Bitmap frozen;
        try
        {
            // The screen is frozen before the overlay opens, and the bitmap is passed to the
            // overlay along with the window list.
            frozen = ScreenCapture.Capture(bounds, Settings.CaptureCursor);
        }
        catch (Exception ex)
        {
            Notify("Screenshot failed", ex.Message, error: true);
            return;
        }

        // Windows are only enumerated when window detection is turned on.
        var windows = Settings.DetectWindows ? ScreenCapture.GetWindowRects() : [];

        // Repeat last region: must actually fit inside the current screens, or just open the
        // normal crosshair picker rather than an invisible selection somewhere else.
        Rectangle? initial = null;
        // RememberRegion stores X, Y, width and height, so any other length is ignored.
        if (useLastRegion && Settings.LastRegion is { Length: 4 } last)
        {
            var region = new Rectangle(last[0], last[1], last[2], last[3]);
            // The region must lie wholly inside the current screens; otherwise the picker opens
            // with no preset selection.
            if (bounds.Contains(region)) initial = region;
        }

        var current = new CaptureOverlay(this, frozen, bounds, windows, initial);
        overlay = current;
        // Clearing the field here lets the next request build a new overlay.
        current.FormClosed += (_, _) =>
        {
            overlay = null;
            // The overlay just freed a full-screen bitmap; give it back to the OS promptly.
            invoker.BeginInvoke(() => GC.Collect());
        };
        current.Show();
    }

    /// <summary>
    /// Async void, so every failure ends in a balloon. If blurring fails, the method returns before
    /// saving, so the unblurred shot is neither saved nor copied.
    /// </summary>
    private async void CaptureFullScreen()
    {
        try
        {
            using var shot = ScreenCapture.Capture(SystemInformation.VirtualScreen, Settings.CaptureCursor);
            if (Settings.AutoBlurNames)
                try { await Task.Run(() => NameFinder.BlurAsync(shot)); }
                catch (Exception ex) { Notify("Names weren't blurred", ex.Message, error: true); return; }
            var path = ImageOutput.SaveToFolder(shot);
            ImageOutput.CopyToClipboard(shot);
            NotifySaved(path);
        }
        catch (Exception ex)
        {
            Notify("Screenshot failed", ex.Message, error: true);
        }
    }

    /// Remembers the selected rectangle (absolute screen coords) for "Capture last area".
    public void RememberRegion(Rectangle screenRect)
    {
        // Absolute screen coordinates, in the order StartCapture reads them back.
        Settings.LastRegion = [screenRect.X, screenRect.Y, screenRect.Width, screenRect.Height];
        Settings.Save();
    }

    /// <summary>
    /// Rounds up: 90 minutes left gives 1.5 h, shown as "2 h"; 30.2 minutes gives "31 min".
    /// Anything at or past due still shows "1 min".
    /// </summary>
    private static string Remaining(DateTime expires)
    {
        var left = expires - DateTime.Now;
        return left.TotalHours >= 1
            ? $"{Math.Ceiling(left.TotalHours)} h"
            : $"{Math.Max(1, Math.Ceiling(left.TotalMinutes))} min";
    }

    /// Uploads a screenshot and puts the link on the clipboard. With <paramref name="kind"/> set
    /// to search or share, the link then goes somewhere: the image search overrides the chosen
    /// lifetime so the image stays up long enough to be fetched.
    public async void Upload(Bitmap image, UploadKind kind, string? shareTemplate)
    {
        // The method owns the bitmap and disposes it once it is encoded, so only the PNG bytes
        // stay alive during the network call.
        byte[] png;
        using (image) png = ImageOutput.ToPng(image);

        var search = kind == UploadKind.Search;
        // The search always uses a fixed one-hour lifetime and skips encryption; other kinds use
        // the normalized lifetime from settings.
        var lifetime = search ? "1h" : Uploader.Normalize(Settings.UploadLifetime);
        Notify("Uploading…", search
            ? "For the search, this upload isn't encrypted. It deletes itself after an hour."
            : $"Encrypted on your PC. The link deletes itself after {Uploader.Describe(lifetime)}.");
        // Decremented in the finally block, so a failed upload doesn't leave Busy stuck on.
        uploadsInFlight++;
        try
        {
            UploadResult result;
            try
            {
                result = await Uploader.UploadAsync(png, lifetime, encrypt: !search);
                var url = result.Url;
                // Newest first, which is the order the Recent uploads menu relies on.
                Settings.Uploads.Insert(0, new UploadRecord
                {
                    Url = url,
                    Time = DateTime.Now,
                    Expires = result.Expires,
                    Id = result.Id,
                    DeleteToken = result.DeleteToken,
                });
                // Keeps 25 records; with 26 present, RemoveRange(25, 1) drops the oldest.
                if (Settings.Uploads.Count > 25) Settings.Uploads.RemoveRange(25, Settings.Uploads.Count - 25);
                Settings.Save();
                // The link goes to the clipboard for every kind; only the default case reports
                // whether that worked.
                bool copied = TrySetClipboardText(url);
                switch (kind)
                {
                    case UploadKind.Search:
                        ImageOutput.OpenUrl("https://lens.google.com/uploadbyurl?url=" + Uri.EscapeDataString(url));
                        break;
                    // The escaped link fills the template's {0}. A share without a template falls
                    // through to the default balloon.
                    case UploadKind.Share when shareTemplate is not null:
                        ImageOutput.OpenUrl(string.Format(shareTemplate, Uri.EscapeDataString(url)));
                        break;
                    default:
                        Notify($"{(copied ? "Link copied" : "Uploaded")} · deletes in {Uploader.Describe(lifetime)}",
                               "Encrypted. Only people with this link can open it.",
                               onClick: () => ImageOutput.OpenUrl(url));
                        break;
                }
            }
            catch (Exception ex)
            {
                // Upload failed: fall back to the clipboard so the screenshot can still be
                // pasted anywhere.
                string fallback = " The screenshot was copied to the clipboard instead.";
                // The source bitmap is already disposed, so the fallback decodes it again from the
                // PNG. If that fails, the message leaves out the clipboard sentence.
                try
                {
                    using var ms = new MemoryStream(png);
                    using var img = new System.Drawing.Bitmap(ms);
                    ImageOutput.CopyToClipboard(img);
                }
                catch { fallback = ""; }
                Notify("Upload failed", ex.Message + fallback, error: true);
            }
        }
        finally { uploadsInFlight--; }
    }

    // ---- AI: edit an image, or make a short video ------------------------

    /// Runs an AI operation on a captured image and leaves it wherever the model's output is:
    /// the edited still lands in the editor ready to save and copy, a video is saved and copied
    /// as a file. Cancelable throughout.
    public async void RunAi(Bitmap image, AiKind kind, string prompt)
    {
        // Takes ownership of the image, so it is disposed on every path that doesn't hand it to
        // the editor.
        if (!AiService.HasKey)
        {
            image.Dispose();
            Notify("Connect SyncNode first", "Add your SyncNode API key to use AI editing and video.", force: true);
            ShowSettings(3);
            return;
        }

        // The progress card gets the token source, and the awaited calls receive its token.
        var cancel = new CancellationTokenSource();
        var model = AiService.ModelFor(kind);
        var card = new AiProgressForm(kind == AiKind.Edit ? "Editing with AI" : "Making a video", model.Label, cancel);
        card.Show();
        // Progress created here posts updates back to the UI thread; the disposed check covers a
        // card already closed.
        var status = new Progress<string>(s => { if (!card.IsDisposed) card.SetStatus(s); });

        // Once the editor owns the image it gets disposed with it, so the finally block must
        // not also go for it.
        var handedOver = false;
        try
        {
            if (kind == AiKind.Edit)
            {
                var edited = await AiService.EditAsync(image, prompt, status, cancel.Token);
                // The editor receives both the original and the edited image. The flag is set
                // right after construction, so finally won't dispose the original.
                var result = new AiResultForm(this, image, edited, prompt);
                handedOver = true;
                result.Show();
                result.Activate();
                // Returning still runs the finally block, which closes the card.
                return;
            }

            var path = await AiService.VideoAsync(image, prompt, status, cancel.Token);

            // Put the file itself on the clipboard, not just its address: that's what makes
            // paste work in apps that accept a file.
            try
            {
                // A clipboard failure is ignored; the file is still opened and reported.
                Clipboard.SetFileDropList([path]);
            }
            catch { }
            ImageOutput.OpenUrl(path);
            Notify("Video ready", $"{Path.GetFileName(path)} is saved and copied — paste it anywhere. Click to show it in the folder.",
                   onClick: () => ImageOutput.RevealInExplorer(path), force: true);
        }
        catch (OperationCanceledException) { /* the user stopped it */ }
        catch (Exception ex)
        {
            Notify(kind == AiKind.Edit ? "AI edit failed" : "Video failed", AiService.Friendly(ex), error: true);
        }
        finally
        {
            // Runs after success, cancellation and failure alike.
            if (!card.IsDisposed) card.Close();
            if (!handedOver) image.Dispose();
            cancel.Dispose();
        }
    }

    // ---- Pins and recognized text -----------------------------------------

    public void Pin(Bitmap image, Point screenLocation)
    {
        // The pin removes itself from the list when it closes.
        var pin = new PinForm(image, screenLocation);
        pins.Add(pin);
        pin.FormClosed += (_, _) => pins.Remove(pin);
        pin.Show();
        pin.Activate();
    }

    public void CloseAllPins()
    {
        // Iterates over a copy because each Close removes that pin from the list.
        foreach (var pin in pins.ToArray()) pin.Close();
    }

    /// <summary>
    /// Owns the image and disposes it as soon as recognition returns.
    /// </summary>
    public async void Ocr(Bitmap image)
    {
        try
        {
            string text;
            using (image) text = await OcrService.RecognizeAsync(image);

            if (string.IsNullOrWhiteSpace(text))
            {
                Notify("No text found", "LiteShot couldn't recognize any text in that area.");
                return;
            }

            // The balloon preview is cut to 180 characters plus an ellipsis.
            if (TrySetClipboardText(text))
                Notify("Text copied", text.Length > 180 ? text[..180] + "…" : text);
        }
        catch (Exception ex)
        {
            Notify("Text recognition failed", ex.Message, error: true);
        }
    }

    /// The clipboard is busy occasionally, and a failed copy isn't worth dying over.
    private static bool TrySetClipboardText(string text)
    {
        // Retries up to 10 times, 100 ms apart (about a second), and copy: true keeps the text
        // after the app exits.
        try { Clipboard.SetDataObject(text, copy: true, retryTimes: 10, retryDelay: 100); return true; }
        catch { return false; }
    }

    // ---- Notifications ----------------------------------------------------

    /// Reports a saved screenshot, clicking through to Explorer with the file highlighted.
    public void NotifySaved(string path) =>
        Notify("Screenshot saved", Path.GetFileName(path) + " — click to show it in the folder.",
               onClick: () => ImageOutput.RevealInExplorer(path));

    /// <summary>
    /// Error and forced balloons ignore the notifications setting. ShowBalloonTip rejects empty
    /// text, so empty text is sent as a single space.
    /// </summary>
    public void Notify(string title, string text, Action? onClick = null, bool error = false, bool force = false)
    {
        // Errors always surface, even with notifications turned off.
        if (!Settings.ShowNotifications && !error && !force) return;
        // Each balloon replaces the previous pending action, even with null.
        balloonClick = onClick;
        tray.ShowBalloonTip(5000, title, string.IsNullOrEmpty(text) ? " " : text,
                            error ? ToolTipIcon.Error : ToolTipIcon.None);
    }

    // ---- Settings / exit ---------------------------------------------------

    public void ShowSettings(int page = 0)
    {
        // Reuses an open settings window and just switches it to the requested page.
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

    /// True while anything of ours is uploading or on screen.
    private bool Busy => uploadsInFlight > 0 || Application.OpenForms.Cast<Form>().Any(f => f.Visible);

    // ---- Updates -----------------------------------------------------------

    private void ScheduleUpdates()
    {
        // Stopping first lets this serve both as a restart and as a way to switch updates off.
        updateTimer.Stop();
        if (!Settings.AutoUpdate || !Updater.Configured) return;
        updateTimer.Interval = (int)TimeSpan.FromMinutes(2).TotalMilliseconds;
        updateTimer.Start();
    }

    private async void AutoUpdateTick()
    {
        // After the first tick, the interval becomes the 6-hour cadence.
        updateTimer.Interval = (int)TimeSpan.FromHours(6).TotalMilliseconds;
        if (updating || !Settings.AutoUpdate) return;
        updating = true;
        try
        {
            UpdateInfo? info;
            try
            {
                // The check and the download run on the thread pool, and the awaits resume on the
                // UI thread.
                info = await Task.Run(() => Updater.CheckAsync());
                Settings.LastUpdateCheck = DateTime.Now;
                Settings.Save();
                if (info is null) return;

                // Download, then wait (quietly) until nothing is open before swapping the file.
                var file = await Task.Run(() => Updater.DownloadAsync(info, Updater.IsInstalled));
                while (Busy) await Task.Delay(TimeSpan.FromSeconds(30));
                // Re-checked because auto-update may have been turned off during the download or
                // the wait.
                if (Settings.AutoUpdate) InstallUpdate(file);
            }
            catch (Exception ex) { Program.Log(ex); }
        }
        finally { updating = false; }
    }

    /// Hands off to the updater and quits.
    public void InstallUpdate(string file)
    {
        // The app exits only if the hand-off succeeded; a failure just reports and keeps running.
        try { Updater.Install(file, Environment.ProcessPath); }
        catch (Exception ex)
        {
            Notify("Couldn't install the update", ex.Message, error: true);
            return;
        }
        Exit();
    }

    private void Exit()
    {
        updateTimer.Stop();
        SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        hook.Dispose();
        // Waits are unregistered before their handles are disposed.
        captureWait.Unregister(null);
        exitWait.Unregister(null);
        captureSignal.Dispose();
        exitSignal.Dispose();
        CloseAllPins();
        overlay?.Close();
        settingsForm?.Close();
        tray.Visible = false;
        tray.Dispose();
        // Ends the message loop this context is running, which closes the app.
        ExitThread();
    }
}
