/*
 * Builds a settings window with a sidebar of page buttons and a content area where one page is
 * visible at a time. Each page is a scrolling panel of cards and rows, and every control writes
 * its value into the shared AppSettings.Current as soon as it changes. Most handlers then call
 * Changed(), which saves and asks the TrayApp host to apply the settings; a few text fields only
 * save. The update page runs checks and downloads through the host and Updater, and RefreshUpdates
 * lets the host redraw it when the update state changes in the background.
 */
using System.Drawing.Drawing2D;
using Microsoft.Win32;
using Task = System.Threading.Tasks.Task;

namespace LiteShot;

/// <summary>Settings, laid out like Settings.app: a grouped sidebar plus pages of cards.
/// Everything is one click, and applies the moment it's changed.</summary>
internal sealed class SettingsForm : Form
{
    /// <summary>
    /// Read on every access, so each handler works on whatever AppSettings.Current holds at the
    /// moment it runs.
    /// </summary>
    private static AppSettings Settings => AppSettings.Current;

    /// <summary>
    /// The tray app that owns this window; Changed() and the update button call back into it.
    /// </summary>
    private readonly TrayApp host;
    private readonly SettingsTheme theme = new();
    private readonly Panel content;
    /// <summary>
    /// Pairs each sidebar button with its page, in the order AddPage was called, so a page index is
    /// a position in this list.
    /// </summary>
    private readonly List<(NavButton button, Panel page)> pages = [];
    /// <summary>
    /// Set by BuildGeneralPage to that page's refresh routine; stays null until then, which
    /// RefreshUpdates allows for with ?.
    /// </summary>
    private Action? refreshUpdates;

    /// <summary>The sidebar pages, for jumping straight to one of them.</summary>
    public const int ShortcutsPage = 1;
    public const int CloudPage = 3;
    public const int GeneralPage = 4;

    /// <summary>
    /// startPage is clamped to the pages that exist, so any out-of-range number opens the first or
    /// last page instead of failing.
    /// </summary>
    public SettingsForm(TrayApp host, int startPage = 0)
    {
        this.host = host;
        // Layout is suspended while the pages are built and resumed at the end, so the docking
        // below is worked out once.
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 10F);

        Text = "LiteShot settings";
        Icon = TrayApp.AppIcon;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        ClientSize = new Size(880, 600);
        BackColor = theme.Window;
        ForeColor = theme.Text;
        KeyPreview = true;

        // Content is added before the sidebar. Docking runs from the last control in the
        // collection to the first, so the sidebar takes its left strip and the Fill panel gets
        // what is left.
        content = new Panel { Dock = DockStyle.Fill, BackColor = theme.Window };
        var nav = new Panel
        {
            Dock = DockStyle.Left,
            Width = 252,
            Padding = new Padding(12, 8, 8, 12),
            BackColor = theme.Window
        };
        Controls.Add(content);
        Controls.Add(nav);

        // The order of these calls sets the page indexes: 0 Capture, 1 Shortcuts, 2 Saving, 3
        // Cloud & AI, 4 General, matching the public page constants.
        AddPage(nav, "Capture", Icons.Capture, BuildCapturePage());
        AddPage(nav, "Shortcuts", Icons.Keyboard, BuildShortcutsPage());
        AddPage(nav, "Saving", Icons.Save, BuildSavingPage());
        AddPage(nav, "Cloud & AI", Icons.Sparkles, BuildCloudPage());
        AddPage(nav, "General", Icons.Gear, BuildGeneralPage());
        // Added last and without BringToFront, the header is docked before the buttons, so it sits
        // above all of them at the top of the sidebar.
        nav.Controls.Add(new HeaderPanel(theme) { Dock = DockStyle.Top });

        // Exactly one page is made visible; the others were hidden when they were added.
        ShowPage(Math.Clamp(startPage, 0, pages.Count - 1));

        ResumeLayout(performLayout: false);
        PerformLayout();
    }

    /// <summary>
    /// Window chrome needs a native handle, so it is applied here rather than in the constructor.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Native.ApplyWindowChrome(Handle, theme.Dark, 2, true);
    }

    /// <summary>
    /// Esc closes the window only while no keyboard interceptor is set; otherwise the key goes on
    /// to the normal handling.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape)
        {
            // While the shortcut fields listen, Esc belongs to them.
            if (KeyboardHook.Interceptor is null)
            {
                Close();
                return true;
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Clears the same shared interceptor that ProcessCmdKey tests, so a listening state
        // doesn't outlast the window.
        KeyboardHook.Interceptor = null;
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Wires one sidebar button to one page. The page index is captured per call, so each button's
    /// click shows its own page.
    /// </summary>
    private void AddPage(Panel nav, string title, Icons.Glyph glyph, Panel page)
    {
        var index = pages.Count;
        var button = new NavButton(theme, title, glyph) { Dock = DockStyle.Top };
        button.Click += (_, _) => ShowPage(index);
        nav.Controls.Add(button);
        // Bringing each new top-docked button to the front makes it dock after the earlier ones,
        // so buttons stack top to bottom in the order they were added.
        button.BringToFront();

        page.Visible = false;
        content.Controls.Add(page);
        pages.Add((button, page));
    }

    /// <summary>
    /// Selects the matching button and shows the matching page, and deselects and hides all the
    /// others. An index outside the list leaves every page hidden.
    /// </summary>
    private void ShowPage(int index)
    {
        for (var i = 0; i < pages.Count; i++)
        {
            pages[i].button.Selected = i == index;
            pages[i].page.Visible = i == index;
        }
    }

    /// <summary>
    /// Common tail for most controls: persist first, then let the host pick up the new values.
    /// </summary>
    private void Changed()
    {
        Settings.Save();
        host.ApplySettings();
    }

    /// <summary>Opens a page from outside, like the tray menu's check for updates.</summary>
    public void ShowPageAt(int index) => ShowPage(Math.Clamp(index, 0, pages.Count - 1));

    /// <summary>Updates the page when the update state changes in the background.</summary>
    public void RefreshUpdates() => refreshUpdates?.Invoke();

    /// <summary>
    /// Formats a past time relative to now. A time 30 seconds ago gives "just now", earlier today
    /// gives "today at" plus the short time, and older dates give a month and day. A time in the
    /// future also counts as "just now", because the difference is negative and so under a minute.
    /// </summary>
    private static string When(DateTime t)
    {
        if (DateTime.Now - t < TimeSpan.FromMinutes(1)) return "just now";
        if (t.Date == DateTime.Today) return $"today at {t:t}";
        if (t.Date == DateTime.Today.AddDays(-1)) return $"yesterday at {t:t}";
        return $"{t:MMM d} at {t:t}";
    }

    #region Building blocks

    /// <summary>
    /// Makes a scrolling page with a title label and hands back an add action that stacks each
    /// control under the ones before it, using the same dock-and-bring-to-front order as the
    /// sidebar.
    /// </summary>
    private Panel NewPage(string title, out Action<Control> add)
    {
        var page = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(28, 18, 32, 28), BackColor = theme.Window };
        // Every control passed to add is forced to dock at the top, whatever Dock it had before.
        add = c =>
        {
            c.Dock = DockStyle.Top;
            page.Controls.Add(c);
            c.BringToFront();
        };

        add(new Label
        {
            Text = title,
            Font = new Font("Segoe UI Semibold", 20F),
            AutoSize = false,
            Height = 54,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = theme.Text,
            UseMnemonic = false
        });
        return page;
    }

    /// <summary>
    /// Section heading: the text sits at the bottom of a 40-pixel label, so it stays close to the
    /// card that follows.
    /// </summary>
    private Label Section(string text) => new()
    {
        Text = text,
        Font = new Font("Segoe UI Semibold", 10.5F),
        AutoSize = false,
        Height = 40,
        Padding = new Padding(2, 0, 0, 6),
        TextAlign = ContentAlignment.BottomLeft,
        ForeColor = theme.Text,
        UseMnemonic = false
    };

    /// <summary>
    /// Grey helper text at a fixed 52-pixel height; the What's new note resizes its own copy.
    /// </summary>
    private Label Note(string text) => new()
    {
        Text = text,
        Font = new Font("Segoe UI", 9F),
        AutoSize = false,
        Height = 52,
        Padding = new Padding(2, 6, 0, 0),
        ForeColor = theme.SubText,
        UseMnemonic = false
    };

    /// <summary>
    /// A switch that writes its value through apply and then saves and applies the settings every
    /// time it flips.
    /// </summary>
    private ToggleSwitch Toggle(bool value, Action<bool> apply)
    {
        var t = new ToggleSwitch(theme) { Checked = value };
        t.CheckedChanged += (_, _) => { apply(t.Checked); Changed(); };
        return t;
    }

    #endregion

    #region Pages

    /// <summary>
    /// Capture page: loupe and window detection, toolbar visibility, pointer capture, and privacy
    /// blurring with its keyword list.
    /// </summary>
    private Panel BuildCapturePage()
    {
        var page = NewPage("Capture", out var add);

        add(Section("While selecting"));
        add(new Card(theme)
            .Add(new SettingRow(theme, "Magnifier", "A pixel loupe with coordinates and color. Press C to copy the color.",
                Toggle(Settings.ShowMagnifier, v => Settings.ShowMagnifier = v)))
            .Add(new SettingRow(theme, "Window detection", "Hover a window and click once to capture exactly that window.",
                Toggle(Settings.DetectWindows, v => Settings.DetectWindows = v))));

        add(Section("Easy to see"));
        // The names switch is created first so the bright mode switch can turn it on. Turning
        // bright mode on sets names.Checked to true, so the names switch shows the change; turning
        // it off leaves the names setting as it is.
        var names = Toggle(Settings.ButtonLabels, v => Settings.ButtonLabels = v);
        add(new Card(theme)
            .Add(new SettingRow(theme, "Bright mode", "Solid black toolbars with bigger white icons, and yellow for whatever is turned on.",
                Toggle(Settings.BrightMode, v => { Settings.BrightMode = v; if (v) names.Checked = true; })))
            .Add(new SettingRow(theme, "Button names", "A short name on every toolbar button, so there's no need to hover to see what it does.",
                names)));

        add(Section("Screenshot"));
        add(new Card(theme)
            .Add(new SettingRow(theme, "Include the mouse pointer", "Draws the pointer into captured screenshots.",
                Toggle(Settings.CaptureCursor, v => Settings.CaptureCursor = v))));

        add(Section("Privacy"));
        // Comma-separated keywords, shown joined with ", " and parsed again on every keystroke.
        var keywords = new FieldBox(theme);
        // The text is filled in before the handler is attached, so loading the current list
        // doesn't save it again.
        keywords.Box.Text = string.Join(", ", Settings.RedactKeywords);
        Native.SetCueBanner(keywords.Box, "e.g. Acme Corp, Project Falcon");
        keywords.Box.TextChanged += (_, _) =>
        {
            // Splits on commas, trims each part, drops empty parts and parts shorter than two
            // characters, and removes case-insensitive duplicates. For example "a, Bob ,bob, x"
            // becomes just "Bob".
            Settings.RedactKeywords = [.. keywords.Box.Text
                .Split([','], StringSplitOptions.RemoveEmptyEntries).Select(k => k.Trim())
                .Where(k => k.Length >= 2)
                .Distinct(StringComparer.OrdinalIgnoreCase)];
            // Only saves; host.ApplySettings isn't called for keyword edits.
            Settings.Save();
        };

        var faces = new PillButton(theme, "FacePrivacy.ai", width: 128);
        faces.Click += (_, _) => ImageOutput.OpenUrl("https://faceprivacy.ai");
        add(new Card(theme)
            .Add(new SettingRow(theme, "Hide personal info", "Blurs names, faces, emails, phone and card numbers. H toggles it in the editor.",
                Toggle(Settings.HidePersonalInfo, v => Settings.HidePersonalInfo = v)))
            .Add(new SettingRow(theme, "Keywords to hide", "Also hidden on every capture, separated by commas: client names, project codes…", keywords, tall: true))
            .Add(new SettingRow(theme, "Blur faces", "F covers every face with Shield blur by FacePrivacy.ai. Runs on your PC.", faces)));

        return page;
    }

    private Panel BuildShortcutsPage()
    {
        // Local factory for hotkey fields. A changed hotkey is stored through apply and then saved
        // and applied like a toggle.
        HotkeyBox Box(Keys value, Action<Keys> apply)
        {
            var box = new HotkeyBox(theme) { Hotkey = value };
            box.HotkeyChanged += (_, _) => { apply(box.Hotkey); Changed(); };
            return box;
        }

        var page = NewPage("Shortcuts", out var add);
        add(Section("Global shortcuts"));
        add(new Card(theme)
            .Add(new SettingRow(theme, "Capture an area", "Select, annotate, then copy, save or share.",
                Box(Settings.HotkeyCapture, k => Settings.HotkeyCapture = k)))
            .Add(new SettingRow(theme, "Capture the full screen", "Saves to the folder and copies it.",
                Box(Settings.HotkeyFullScreen, k => Settings.HotkeyFullScreen = k)))
            .Add(new SettingRow(theme, "Capture the last area", "Reopens the editor on the area you used last.",
                Box(Settings.HotkeyLastRegion, k => Settings.HotkeyLastRegion = k))));
        add(Note("Click a shortcut and press new keys. Backspace clears it. LiteShot takes PrtScn over from the Snipping Tool while it runs."));

        add(Section("In the editor"));
        var rows = new Card(theme);
        (string label, string[] keys)[] editorKeys =
        [
            ("Copy and close", ["Ctrl", "C", "/", "Enter"]),
            ("Save", ["Ctrl", "S"]),
            ("Upload and copy the link", ["Ctrl", "D"]),
            ("Search similar images", ["Ctrl", "K"]),
            ("Pin to screen", ["Ctrl", "T"]),
            ("Copy text (OCR)", ["Ctrl", "Shift", "C"]),
            ("Text: bold, italic", ["Ctrl", "B", "/", "Ctrl", "I"]),
            ("Text: align left, center, right", ["Ctrl", "L", "E", "R"]),
            ("Text: smaller, larger", ["Ctrl", "[", "/", "Ctrl", "]"]),
            ("Undo, redo", ["Ctrl", "Z", "/", "Ctrl", "Y"]),
            ("Tools: pen, line, arrow, rectangle, ellipse, marker, text, number, pixelate", ["P", "L", "A", "R", "E", "M", "T", "N", "B"]),
            ("Stroke or font size", ["Mouse wheel"]),
            ("Move the selection, resize with Shift", ["←", "↑", "→", "↓"]),
            ("Select a whole monitor", ["Ctrl", "A"]),
            ("Close", ["Esc"]),
        ];
        // The editor shortcuts are for reading only: each row shows keycaps, and nothing here
        // changes them.
        foreach (var (label, keys) in editorKeys)
        {
            // Rows with more than six keycaps get a wider field, so the long tool list fits.
            var field = new KeycapLabel(theme, keys) { Width = keys.Length > 6 ? 330 : 240 };
            rows.Add(new SettingRow(theme, label, (string?)null, field));
        }
        add(rows);
        return page;
    }

    private Panel BuildSavingPage()
    {
        var page = NewPage("Saving", out var add);

        // Save folder field. The text is loaded before the handler is attached, and an empty or
        // all-space entry is never stored.
        var folder = new FieldBox(theme);
        folder.Box.Text = Settings.SaveFolder;
        folder.Box.TextChanged += (_, _) =>
        {
            // Leaving it empty while typing shouldn't reset it under the cursor.
            if (folder.Box.Text.Trim().Length == 0) return;
            // The trimmed text is stored, so spaces at either end of a typed path never reach the
            // settings.
            Settings.SaveFolder = folder.Box.Text.Trim();
            Changed();
        };

        var browse = new PillButton(theme, "Browse…", width: 100);
        browse.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "Choose where screenshots are saved",
                UseDescriptionForTitle = true,
                SelectedPath = Settings.SaveFolder
            };
            // Picking a folder only sets the field's text; the field's TextChanged handler then
            // stores it and applies it.
            if (dialog.ShowDialog(this) == DialogResult.OK) folder.Box.Text = dialog.SelectedPath;
        };

        var reveal = new PillButton(theme, "Open", width: 80);
        reveal.Click += (_, _) => ImageOutput.OpenFolder(Settings.SaveFolder);

        var locationRow = new FlowRow(theme, folder, browse, reveal);

        // Declared as null first because the pattern handler has to refresh a row that is built
        // after it. The ?. skips the refresh until the row exists.
        SettingRow? nameRow = null;
        var pattern = new FieldBox(theme);
        pattern.Box.Text = Settings.FileNamePattern;
        pattern.Box.TextChanged += (_, _) =>
        {
            Settings.FileNamePattern = pattern.Box.Text;
            Changed();
            nameRow?.RefreshText();
        };
        // The row's note is a function, so RefreshText works out the preview again from the
        // current pattern and the current time.
        nameRow = new SettingRow(theme, "File name",
            () => "Date parts go in braces, like {yyyy-MM-dd}.  Preview: " +
                  ImageOutput.BuildFileName(Settings.FileNamePattern, DateTime.Now) + ImageOutput.Extension,
            pattern, tall: true);

        add(Section("Location"));
        add(new Card(theme)
            .Add(new SettingRow(theme, "Screenshots folder", "Used for quick saves, full-screen captures and automatic copies.",
                locationRow, tall: true))
            .Add(nameRow));

        // The position in formats matches the segment labels. A stored format that isn't in the
        // list gives IndexOf -1, which Math.Max turns into 0, so PNG is shown.
        string[] formats = ["png", "jpg", "bmp"];
        var format = new Segmented(theme, width: 72, "PNG", "JPG", "BMP")
        {
            SelectedIndex = Math.Max(0, Array.IndexOf(formats, Settings.ImageFormat))
        };
        // A stored quality that isn't one of the four shows as 75 but is left unchanged until a
        // segment is picked; for example 90 gives -1, then 0.
        int[] qualities = [75, 85, 92, 100];
        var quality = new Segmented(theme, width: 64, "75", "85", "92", "100")
        {
            SelectedIndex = Math.Max(0, Array.IndexOf(qualities, Settings.JpegQuality)),
            Enabled = Settings.ImageFormat == "jpg"
        };
        // Quality can only be picked while JPG is the format. The file name note is refreshed
        // because its preview ends with ImageOutput.Extension.
        format.SelectedChanged += (_, _) =>
        {
            Settings.ImageFormat = formats[format.SelectedIndex];
            quality.Enabled = Settings.ImageFormat == "jpg";
            Changed();
            nameRow!.RefreshText();
        };
        quality.SelectedChanged += (_, _) => { Settings.JpegQuality = qualities[quality.SelectedIndex]; Changed(); };
        add(Section("Format"));
        add(new Card(theme)
            .Add(new SettingRow(theme, "Image format", "PNG is lossless and best for screenshots.", format))
            .Add(new SettingRow(theme, "JPEG quality", "Only used when the format is JPG.", quality)));

        add(Section("Behavior"));
        add(new Card(theme)
            .Add(new SettingRow(theme, "Ask where to save", "When off, Ctrl+S saves straight to the screenshots folder.",
                Toggle(Settings.AskWhereToSave, v => Settings.AskWhereToSave = v)))
            .Add(new SettingRow(theme, "Keep a copy of everything", "Also saves screenshots you copy or upload to the folder.",
                Toggle(Settings.AutoSaveCopies, v => Settings.AutoSaveCopies = v))));
        return page;
    }

    /// <summary>
    /// Status text for a saved key; it includes only the hint AiService gives for the key's ending.
    /// </summary>
    internal static string KeyStatusOk() => "✓ Saved, ending in " + AiService.KeyHint +
        " · encrypted for your Windows account. Check shows your balance.";

    private Panel BuildCloudPage()
    {
        var page = NewPage("Cloud & AI", out var add);
        // The first item of each Uploader.Lifetimes entry, in order; the segment's position
        // indexes this array.
        var lifetimes = Uploader.Lifetimes.Select(l => l.Item1).ToArray();
        // The stored lifetime is normalized before the lookup; a value that still isn't found
        // shows the first segment.
        var lifetime = new Segmented(theme, width: 80, "1 h", "12 h", "24 h")
        {
            SelectedIndex = Math.Max(0, Array.IndexOf(lifetimes, Uploader.Normalize(Settings.UploadLifetime)))
        };
        lifetime.SelectedChanged += (_, _) => { Settings.UploadLifetime = lifetimes[lifetime.SelectedIndex]; Changed(); };
        add(Section("Uploads"));
        add(new Card(theme).Add(new SettingRow(theme, "Delete uploaded links after",
            "Uploads go to fortefile.com, encrypted on your PC first. Delete one sooner from Recent uploads in the tray menu.", lifetime, tall: true)));

        const string keyHelp = "No key saved. Get one at syncnode.ai/api_keys, and save your Replicate token (edits, videos) and OpenRouter key (Ask AI) there too.";
        // Kept in a captured variable that the key row's note function reads, so changing it and
        // then calling RefreshText updates the text under the key field.
        string keyStatus = AiService.HasKey ? KeyStatusOk() : keyHelp;
        SettingRow? keyRow = null;
        // Assigned further down; the handlers that use it run only after the page is built, when
        // it already holds the button.
        PillButton remove = null!;
        var key = new FieldBox(theme);
        // The key is masked, and the field starts with the stored key or empty. Both are set
        // before the handler is attached, so loading it saves nothing.
        key.Box.UseSystemPasswordChar = true;
        key.Box.Text = AiService.ApiKey ?? "";
        Native.SetCueBanner(key.Box, "SyncNode API key");
        // Each keystroke stores the key, saves, and updates the status and the Remove button.
        // ApplySettings isn't called here.
        key.Box.TextChanged += (_, _) =>
        {
            AiService.ApiKey = key.Box.Text;
            Settings.Save();
            keyStatus = AiService.HasKey ? KeyStatusOk() : keyHelp;
            remove.Enabled = AiService.HasKey;
            keyRow?.RefreshText();
        };

        var check = new PillButton(theme, "Check", width: 84, primary: true);
        // Asks the key service for the balance. A missing key shows the help text at once;
        // otherwise the status reads "Checking…" until the request ends.
        check.Click += async (_, _) =>
        {
            var apiKey = AiService.ApiKey;
            if (apiKey is null) { keyStatus = keyHelp; keyRow?.RefreshText(); return; }
            keyStatus = "Checking…"; keyRow?.RefreshText();
            try
            {
                var balance = await SyncNodeClient.BalanceAsync(apiKey);
                // A balance of 12.5 shows "Connected · balance $12.50"; a null balance shows just
                // "Connected.". Any exception is turned into a readable message by
                // AiService.Friendly.
                keyStatus = balance is { } b ? $"Connected · balance ${b:0.00}" : "Connected.";
            }
            catch (Exception ex) { keyStatus = AiService.Friendly(ex); }
            // The window may have closed during the await, so the row is only refreshed while the
            // form is still alive.
            if (!IsDisposed) keyRow?.RefreshText();
        };
        PillButton get = new(theme, "Get a key", width: 104);

        get.Click += (_, _) => ImageOutput.OpenUrl("https://syncnode.ai/api_keys");
        // Enabled only while a key is stored. Removing clears the stored key, saves, and empties
        // the field; emptying the field runs the key handler too.
        remove = new PillButton(theme, "Remove", width: 96) { Enabled = AiService.HasKey };
        remove.Click += (_, _) =>
        {
            AiService.ApiKey = null;
            Settings.Save();
            key.Box.Text = "";
            keyStatus = "Key removed from this PC.";
            remove.Enabled = false;
            keyRow?.RefreshText();
        };

        // The key field takes the space left after the three buttons, which FlowRow lays out from
        // the right.
        keyRow = new SettingRow(theme, "SyncNode API key", () => keyStatus,
            new FlowRow(theme, key, check, remove, get), tall: true);
        add(Section("SyncNode"));
        add(new Card(theme).Add(keyRow));

        SettingRow? chatRow = null;
        var chatModel = new FieldBox(theme);
        chatModel.Box.Text = AskAi.ModelId;
        Native.SetCueBanner(chatModel.Box, "anthropic/claude-sonnet-5.5");

        // Describes the model currently stored: the note from AskAi.Models when the id is one of
        // the listed models, otherwise a reminder that a custom model must accept images.
        string ChatNote()
        {
            var known = AskAi.Models.FirstOrDefault(m => m.Id == AskAi.ModelId);
            return known is null
                ? "A custom OpenRouter model; it has to read images to see the screenshot."
                : known.Note + ". Any OpenRouter model that reads images works.";
        }

        chatModel.Box.TextChanged += (_, _) =>
        {
            // An empty or all-space entry stores a fixed default id instead, so the setting is
            // never left blank; other text is stored trimmed.
            Settings.AiChatModel = chatModel.Box.Text.Trim().Length > 0 ? chatModel.Box.Text.Trim() : "anthropic/claude-sonnet-5.5";
            Changed();
            chatRow?.RefreshText();
        };
        var choose = new PillButton(theme, "Choose…", width: 100);
        // Builds a new menu on each click. Picking a model only sets the field's text, and the
        // field's handler stores it. The current model is shown with a check mark.
        choose.Click += (_, _) =>
        {
            var menu = new ContextMenuStrip();
            menu.Renderer = new ModernMenuRenderer();
            menu.ShowImageMargin = false;
            foreach (var model in AskAi.Models)
            {
                var item = new ToolStripMenuItem(model.Label + "  ·  " + model.Note, null,
                    (_, _) => chatModel.Box.Text = model.Id)
                {
                    Checked = model.Id == AskAi.ModelId
                };
                item.Padding = new Padding(4, 3, 4, 3);
                menu.Items.Add(item);
            }
            menu.Items.Add(new ToolStripSeparator());
            var browse = new ToolStripMenuItem("All models that read images, on OpenRouter…",
                null, (_, _) => ImageOutput.OpenUrl("https://openrouter.ai/models?input_modalities=image"));
            browse.Padding = new Padding(4, 3, 4, 3);
            menu.Items.Add(browse);
            ModernMenuRenderer.Attach(menu);
            // Disposal is deferred with BeginInvoke, so the menu isn't disposed while it is still
            // raising its own Closed event.
            menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
            menu.Show(choose, new Point(0, choose.Height + 4));
        };
        chatRow = new SettingRow(theme, "Model", ChatNote,
            new FlowRow(theme, chatModel, choose), tall: true);
        add(Section("Ask AI"));
        add(new Card(theme).Add(chatRow));

        // Builds a model field and an input-name field side by side. Both store their raw text,
        // untrimmed, on every keystroke through the given setters.
        Control CustomModelRow(Func<string> getModel, Action<string> setModel,
            Func<string> getField, Action<string> setField)
        {
            var model = new FieldBox(theme);
            model.Box.Text = getModel();
            Native.SetCueBanner(model.Box, "owner/model-name");
            model.Box.TextChanged += (_, _) => { setModel(model.Box.Text); Changed(); };
            var field = new FieldBox(theme) { Width = 190 };
            field.Box.Text = getField();
            Native.SetCueBanner(field.Box, "image input name");
            field.Box.TextChanged += (_, _) => { setField(field.Box.Text); Changed(); };
            return new FlowRow(theme, model, field);
        }

        // Model keys with "custom" added at the end, lined up with the labels plus "Custom", so a
        // segment index maps straight to a key.
        string[] editKeys = [.. AiService.EditModels.Select(m => m.Key), "custom"];
        var editModel = new Segmented(theme, width: 150,
            AiService.EditModels.Select(m => m.Label).Append("Custom").ToArray())
        {
            SelectedIndex = Math.Max(0, Array.IndexOf(editKeys, Settings.AiEditModel))
        };
        editModel.SelectedChanged += (_, _) => { Settings.AiEditModel = editKeys[editModel.SelectedIndex]; Changed(); };
        add(Section("Edit with AI"));
        add(new Card(theme)
            .Add(new SettingRow(theme, "Model", "Kontext is great at precise edits; Nano Banana at bigger changes.", editModel, tall: true))
            .Add(new SettingRow(theme, "Custom Replicate model", "Used when Custom is chosen: the model, and the name of its image input.",
                CustomModelRow(() => Settings.AiEditCustomModel, v => Settings.AiEditCustomModel = v,
                    () => Settings.AiEditCustomField, v => Settings.AiEditCustomField = v), tall: true)));

        string[] videoKeys = [.. AiService.VideoModels.Select(m => m.Key), "custom"];
        var videoModel = new Segmented(theme, width: 130,
            AiService.VideoModels.Select(m => m.Label).Append("Custom").ToArray())
        {
            SelectedIndex = Math.Max(0, Array.IndexOf(videoKeys, Settings.AiVideoModel))
        };
        videoModel.SelectedChanged += (_, _) => { Settings.AiVideoModel = videoKeys[videoModel.SelectedIndex]; Changed(); };
        // Any stored length of 10 or more shows as "10 s" and anything below shows as "5 s";
        // choosing a segment stores exactly 10 or 5.
        var length = new Segmented(theme, width: 72, "5 s", "10 s")
        {
            SelectedIndex = Settings.AiVideoDuration >= 10 ? 1 : 0
        };
        length.SelectedChanged += (_, _) => { Settings.AiVideoDuration = length.SelectedIndex == 1 ? 10 : 5; Changed(); };
        add(Section("Make a video"));
        add(new Card(theme)
            .Add(new SettingRow(theme, "Model", "Videos are saved to your screenshots folder and copied, ready to paste.", videoModel, tall: true))
            .Add(new SettingRow(theme, "Length", "Seedance and Kling support 5 or 10 seconds.", length))
            .Add(new SettingRow(theme, "Custom Replicate model", "Used when Custom is chosen: the model, and the name of its image input.",
                CustomModelRow(() => Settings.AiVideoCustomModel, v => Settings.AiVideoCustomModel = v,
                    () => Settings.AiVideoCustomField, v => Settings.AiVideoCustomField = v), tall: true)));

        add(Note("Edits and videos cost $0.02 a run on SyncNode plus the model's price on your Replicate account; each Ask AI message costs $0.02 plus the model's price on your OpenRouter account. The screenshot is sent inside the request; it's never posted publicly."));

        return page;
    }

    private Panel BuildGeneralPage()
    {
        var page = NewPage("General", out var add);
        add(Section("General"));
        // Start with Windows reads its state from StartupRegistration and writes it through
        // StartupRegistration.Set rather than through the settings, though Changed() still saves
        // and applies afterwards.
        add(new Card(theme)
            .Add(new SettingRow(theme, "Start with Windows", "Keeps LiteShot in the tray so PrtScn always works.",
                Toggle(StartupRegistration.IsEnabled, StartupRegistration.Set)))
            .Add(new SettingRow(theme, "Notifications", "Shows a notification after saving, uploading or recognizing text.",
                Toggle(Settings.ShowNotifications, v => Settings.ShowNotifications = v))));

        add(Section("Updates"));

        // Text for a running check, download or install, or for an error. While it is set, it
        // takes the place of the normal update status.
        string? busy = null;
        SettingRow? updateRow = null;

        // Picks the status line in priority order: updates not set up, then busy text, then a
        // newer version with its release day when the release has a real publish date, then a
        // newer version alone, then the time of the last check, and finally "Not checked yet."
        string Detail()
        {
            if (!Updater.Configured) return "Updates aren't set up in this build yet.";
            if (busy is not null) return busy;
            if (Updater.Newer is { } v && Updater.Available is { Published: var d } && d > DateTime.MinValue)
                return $"Version {v} is available, released {d.ToLocalTime():MMM d}.";
            if (Updater.Newer is { } w) return $"Version {w} is available.";
            return Settings.LastUpdateCheck is { } last ? "You're up to date. Last checked " + When(last) + "." : "Not checked yet.";
        }

        // Sets or clears the busy text and redraws the row, unless the window has already closed.
        void SetBusy(string? text) { busy = text; if (!IsDisposed) updateRow?.RefreshText(); }

        var updateButton = new PillButton(theme, "Check now", width: 116) { Enabled = Updater.Configured };
        updateRow = new SettingRow(theme, "LiteShot " + Updater.CurrentVersion, () => Detail(), updateButton);
        // The button checks for updates, or installs the update it already offers. It is disabled
        // while it runs and enabled again in finally.
        updateButton.Click += async (_, _) =>
        {
            if (!updateButton.Enabled) return;
            updateButton.Enabled = false;
            try
            {
                // With no known release, the button does a check. It goes on to install only when
                // a newer version was already being offered before the check; a plain check stops
                // after the result.
                var release = Updater.Available;
                if (release is null)
                {
                    // Only install right after a check when the button already offered a newer version.
                    var install = Updater.Newer is not null;
                    SetBusy("Checking…");
                    release = await host.CheckForUpdatesAsync();
                    SetBusy(null);
                    // Returning here still runs finally, which enables the button again and
                    // refreshes the page.
                    if (!install || release is null) return;
                }

                // The last whole percent shown. Updates like 0.423 and 0.427 both give 42, so the
                // row is redrawn only when the percent changes.
                int shown = -1;
                // Progress is created on the UI thread, so its callback runs there even though the
                // download runs on the thread pool.
                var progress = new Progress<double>(p =>
                {
                    var percent = (int)(p * 100);
                    if (percent != shown) { shown = percent; SetBusy($"Downloading version {release.Version}… {percent}%"); }
                });
                // The download runs on the thread pool so the window stays responsive; its result
                // is the path that gets handed to the install.
                var path = await Task.Run(() => Updater.DownloadAsync(release, Updater.IsInstalled, progress));

                SetBusy("Installing… LiteShot will restart in a moment.");
                // Installation is handed to the host, which owns restarting the app.
                host.InstallUpdate(release, path);
            }
            catch (Exception ex) { SetBusy(Updater.Describe(ex)); }
            finally
            {
                // Skipped when the window is gone. Otherwise the button comes back and the whole
                // update area is redrawn, including its label and the release notes.
                if (!IsDisposed) { updateButton.Enabled = true; RefreshUpdates(); }
            }
        };

        // Two settings shown as one choice: AutoUpdate on gives Automatic; AutoUpdate off with
        // CheckForUpdates on gives Notify me; both off gives Off.
        var mode = new Segmented(theme, width: 112, "Automatic", "Notify me", "Off")
        {
            SelectedIndex = Settings.AutoUpdate ? 0 : Settings.CheckForUpdates ? 1 : 2,
            Enabled = Updater.Configured
        };
        SettingRow? modeRow = null;
        mode.SelectedChanged += (_, _) =>
        {
            // One choice instead of two toggles that could disagree.
            Settings.AutoUpdate = mode.SelectedIndex == 0;
            // Index 0 turns both settings on, 1 keeps checks but not auto-install, and 2 turns
            // both off.
            Settings.CheckForUpdates = mode.SelectedIndex < 2;
            modeRow?.RefreshText();
            Changed();
        };
        // The note is chosen from the selected index each time the row is refreshed.
        modeRow = new SettingRow(theme, "New versions", () => mode.SelectedIndex switch
        {
            0 => "Installs signed updates by itself while LiteShot is idle, then tells you what's new.",
            1 => "Tells you when a new version is out, and you choose when to install it.",
            _ => "LiteShot only looks for updates when you ask."
        }, mode, tall: true);

        var usage = new SettingRow(theme, "Count this copy", "Once a day the update check includes a random number, so Cydarel can count how many copies are in use. Nothing about you or your PC is sent.",
            Toggle(Settings.CountUsage, v => Settings.CountUsage = v));

        // What's new lives under the cards, where it can wrap onto as many lines
        // as the notes need instead of being cut off in a card row.
        var whatsNew = Note("");
        // Sets the note's height to fit its wrapped text, plus padding, plus 6 pixels scaled for
        // DPI. It does nothing while the note has no width or no text.
        void FitWhatsNew()
        {
            // The width available for text is the label width minus its left and right padding.
            var width = whatsNew.Width - whatsNew.Padding.Horizontal;
            if (width <= 0 || whatsNew.Text.Length == 0) return;
            var h = TextRenderer.MeasureText(whatsNew.Text, whatsNew.Font, new Size(width, 0),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
            // Changing Height raises SizeChanged again, but the text width is unchanged, so the
            // second pass sets the same height and stops there.
            whatsNew.Height = h + whatsNew.Padding.Vertical + (int)(6 * Dpi.Of(this) / 96F);
        }
        whatsNew.SizeChanged += (_, _) => FitWhatsNew();

        add(new Card(theme).Add(updateRow).Add(modeRow).Add(usage));
        add(whatsNew);
        // Lets the host's RefreshUpdates reach this page, and fills in the button, status and
        // notes once now.
        refreshUpdates = RefreshUpdatesUi;
        RefreshUpdatesUi();

        // Runs again after each check or download, and whenever the host calls RefreshUpdates.
        void RefreshUpdatesUi()
        {
            if (IsDisposed) return;

            // The button says what it's about to do: check, or install what's found.
            var label = Updater.Newer is not null ? "Install" : "Check now";
            // The label and its accessible name are only rewritten when they change, so repeated
            // refreshes don't repaint the button.
            if (updateButton.Text != label)
            {
                updateButton.Text = updateButton.AccessibleName = label;
                updateButton.Invalidate();
            }
            updateRow!.RefreshText();
            whatsNew.Text = WhatsNew();
            whatsNew.Visible = whatsNew.Text.Length > 0;
            FitWhatsNew();
        }

        add(Section("About"));
        var openFolder = new PillButton(theme, "Open folder", width: 120);
        openFolder.Click += (_, _) => ImageOutput.OpenFolder(AppSettings.Directory);
        // Three version parts from the assembly, like "1.2.3", or "1.0.0" when the assembly has no
        // version.
        var version = typeof(SettingsForm).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        add(new Card(theme)
            .Add(new SettingRow(theme, "LiteShot " + version, "© 2026 Cydarel, LLC. The classic two-click screenshot tool, rebuilt with a glass interface.", null))
            .Add(new SettingRow(theme, "Uploads", "Encrypted on fortefile.com, and deleted when your chosen time is up.", null))
            .Add(new SettingRow(theme, "Settings file", AppSettings.Directory, openFolder)));
        return page;
    }

    /// <summary>What's new in this version, whether it's from a check that found one or
    /// from notes saved when an update was installed. Empty when there are none.</summary>
    internal static string WhatsNew()
    {
        // A release found by a check takes priority, even when its notes are blank, in which case
        // the result is empty.
        if (Updater.Available is { } release)
            return string.IsNullOrWhiteSpace(release.Notes)
                ? ""
                : "What's new in " + release.Version + ": " + release.Notes.Trim();

        var current = Updater.CurrentVersion.ToString();
        // Saved notes count only when they were saved for the version now running, so notes from
        // an older version are ignored.
        var saved = Settings.NotesVersion == current && !string.IsNullOrWhiteSpace(Settings.Notes)
            ? Settings.Notes!.Trim()
            : null;

        // After an install, the text reads like "Updated to 1.2.3 on March 4, 2025.", with any
        // saved notes added after it.
        if (Settings.UpdatedAt is { } at)
            return $"Updated to {current} on {at:MMMM d, yyyy}." + (saved is null ? "" : " What's new: " + saved);

        // With no install date, only the saved notes for this version are shown, or nothing at
        // all.
        return saved is null ? "" : "What's new in " + current + ": " + saved;
    }

    #endregion

    #region Flow row

    /// <summary>
    /// A field with buttons to its right: the buttons keep their own sizes and the field stretches
    /// over whatever width is left.
    /// </summary>
    private sealed class FlowRow : Panel
    {
        private readonly Control field;
        private readonly Control[] buttons;

        /// <summary>
        /// The field is added before the buttons; OnLayout sets every bound, so the order only
        /// affects which control is in front.
        /// </summary>
        public FlowRow(SettingsTheme theme, Control field, params Control[] buttons)
        {
            this.field = field;
            this.buttons = buttons;
            BackColor = theme.Card;
            Height = 36;
            Controls.Add(field);
            Controls.AddRange(buttons);
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            // The gap is 8 pixels at 96 DPI and grows with the display scaling, for example 12 at
            // 144 DPI.
            var gap = (int)(8 * Dpi.Of(this) / 96F);
            var right = Width;
            // The last button goes against the right edge, then the layout walks left. At 96 DPI
            // in a 500-pixel row with buttons 100 and 80 wide, they sit at x 312 and 420, and the
            // field gets 304 pixels.
            foreach (var button in Enumerable.Reverse(buttons))
            {
                right -= button.Width;
                button.SetBounds(right, (Height - button.Height) / 2, button.Width, button.Height);
                right -= gap;
            }
            // The field never gets narrower than 40 pixels, even when the buttons use up the whole
            // row.
            field.SetBounds(0, 0, Math.Max(40, right), Height);
        }
    }

    #endregion

    #region Nav header

    /// <summary>
    /// The sidebar's top header: the app icon with a two-line name block beside it, drawn directly
    /// in OnPaint.
    /// </summary>
    private sealed class HeaderPanel : Panel
    {
        private readonly SettingsTheme theme;

        public HeaderPanel(SettingsTheme theme)
        {
            this.theme = theme;
            Height = 72;
            DoubleBuffered = true;
            BackColor = theme.Window;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            var scale = Dpi.Of(this) / 96F;
            // The icon is 32 pixels at 96 DPI and scales with the display; at 144 DPI it is 48,
            // and the text starts at 84.
            var size = (int)(32 * scale);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            using (var icon = new Icon(TrayApp.AppIcon, new Size(size, size)))
                g.DrawIcon(icon, new Rectangle((int)(14 * scale), (Height - size) / 2, size, size));

            using var name = new Font("Segoe UI Semibold", 12F);
            using var sub = new Font("Segoe UI", 8.5F);
            var left = (int)(56 * scale);
            // The name and subtitle are measured together so the two lines are centered as one
            // block; the subtitle is drawn right under the measured height of the name.
            var nameTop = (Height - TextRenderer.MeasureText(g, "LiteShot", name).Height - TextRenderer.MeasureText(g, "Ag", sub).Height) / 2;
            TextRenderer.DrawText(g, "LiteShot", name, new Point(left, nameTop), theme.Text,
                TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, "by Cydarel, LLC", sub,
                new Point(left, nameTop + TextRenderer.MeasureText(g, "LiteShot", name).Height), theme.SubText,
                TextFormatFlags.NoPadding);
        }
    }

    #endregion
}
