/*
 * Builds the app's settings window: a fixed-size form with a left sidebar of navigation buttons
 * and a content area that holds one scrolling page per category, only one visible at a time. Each
 * page is assembled from cards of rows. Every control starts from the current AppSettings value,
 * and its change handler is hooked up only after that. A user edit writes the new value back and
 * usually calls Changed, which saves the settings and asks the tray host to reapply them. Status
 * texts such as the API key state and the update state live in captured locals that each row reads
 * through a lambda when it is refreshed.
 */
using System.Net.Http;

namespace LiteShot;

/// <summary>LiteShot's own settings window.</summary>
sealed class SettingsForm : Form
{
    /// <summary>
    /// One theme instance supplies the colors for the form and is passed to every child control, so
    /// they all share one palette.
    /// </summary>
    private readonly SettingsTheme theme = new();
    private readonly TrayApp host;
    private readonly Panel content;
    /// <summary>
    /// Navigation buttons and their pages, kept in the order they were added, so a page's list
    /// position is its index for ShowPage, ShortcutsPage and CloudPage.
    /// </summary>
    private readonly List<(NavButton Nav, Panel Page)> pages = new();

    /// <summary>
    /// Matches the add order in the constructor: Capture 0, Shortcuts 1, Saving 2, Cloud 3, General
    /// 4.
    /// </summary>
    public const int ShortcutsPage = 1;
    public const int CloudPage = 3;

    /// <summary>
    /// Read on every access rather than cached, so handlers always touch whatever
    /// AppSettings.Current is at that moment.
    /// </summary>
    private static AppSettings Settings => AppSettings.Current;

    public SettingsForm(TrayApp host, int startPage = 0)
    {
        this.host = host;

        // Layout is suspended while dozens of controls are created, then done in one pass at the
        // end.
        SuspendLayout();
        // Sizes in this class are written for 96 DPI, and Dpi scaling enlarges them on higher-DPI
        // screens.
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

        content = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = theme.Window,
        };
        var nav = new Panel
        {
            Dock = DockStyle.Left,
            Width = 252,
            Padding = new Padding(12, 8, 8, 12),
            BackColor = theme.Window,
        };
        // Docking is processed from the end of the collection, so nav (added last) docks to the
        // left first and content then fills the space that remains.
        Controls.Add(content);
        Controls.Add(nav);

        AddPage(nav, "Capture", Icons.Capture, BuildCapturePage());
        AddPage(nav, "Shortcuts", Icons.Keyboard, BuildShortcutsPage());
        AddPage(nav, "Saving", Icons.Save, BuildSavingPage());
        AddPage(nav, "Cloud & AI", Icons.Sparkles, BuildCloudPage());
        AddPage(nav, "General", Icons.Gear, BuildGeneralPage());

        // Added without BringToFront, so it sits at the end of nav's collection, docks first and
        // appears above every navigation button.
        nav.Controls.Add(new HeaderPanel(theme) { Dock = DockStyle.Top });

        // A caller's page number is clamped to the five pages: for example 7 becomes 4 (General)
        // and -1 becomes 0 (Capture).
        ShowPage(Math.Clamp(startPage, 0, pages.Count - 1));

        ResumeLayout(performLayout: false);
        PerformLayout();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Runs here because the native window handle is only available once it has been created.
        Native.ApplyWindowChrome(Handle, theme.Dark, cornerPreference: 2);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Esc normally closes, but while a shortcut field is recording the
        // keyboard hook grabs the key first so it can be bound.
        if (keyData == Keys.Escape && KeyboardHook.Interceptor == null) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Clearing the interceptor on close means a shortcut field left in recording mode does not
        // keep capturing keys after the window is gone.
        KeyboardHook.Interceptor = null;
        base.OnFormClosed(e);
    }

    // Pages --------------------------------------------------------------------

    private void AddPage(Panel nav, string title, Icons.Glyph glyph, Panel page)
    {
        // Captured before the add so that each button's closure holds its own fixed index, for
        // example 0 for the first page.
        var index = pages.Count;

        var button = new NavButton(theme, title, glyph) { Dock = DockStyle.Top };
        button.Click += (_, _) => ShowPage(index);
        nav.Controls.Add(button);
        // Moves the button to the front of the z-order, so it docks after the ones before it and
        // the buttons stack top to bottom in the order added.
        button.BringToFront();

        // Every page starts hidden; ShowPage makes one visible.
        page.Visible = false;
        content.Controls.Add(page);

        pages.Add((button, page));
    }

    public void ShowPageAt(int index) => ShowPage(Math.Clamp(index, 0, pages.Count - 1));

    /// <summary>
    /// Walks every page, so exactly one button is selected and one page shown; an index outside the
    /// list hides them all.
    /// </summary>
    private void ShowPage(int index)
    {
        for (var i = 0; i < pages.Count; i++)
        {
            pages[i].Nav.Selected = i == index;
            pages[i].Page.Visible = i == index;
        }
    }

    /// <summary>
    /// Shared commit step for setting edits: persist first, then let the host pick up the new
    /// values such as hotkeys.
    /// </summary>
    private void Changed()
    {
        Settings.Save();
        host.ApplySettings();
    }

    /// <summary>A titled page that stacks sections top to bottom and scrolls.</summary>
    private Panel NewPage(string title, out Action<Control> add)
    {
        var page = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            Padding = new Padding(28, 18, 32, 28),
            BackColor = theme.Window,
        };

        // The returned adder docks each control to the top and brings it to the front, so sections
        // appear in call order below the title.
        add = c =>
        {
            c.Dock = DockStyle.Top;
            page.Controls.Add(c);
            c.BringToFront();
        };

        // UseMnemonic is off so that an ampersand in a title like "Cloud & AI" is shown as written
        // instead of underlining the next letter.
        add(new Label
        {
            Text = title,
            Font = new Font("Segoe UI Semibold", 20F),
            AutoSize = false,
            Height = 54,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = theme.Text,
            UseMnemonic = false,
        });

        return page;
    }

    /// <summary>
    /// Fixed height with bottom alignment leaves space above each section heading and keeps it just
    /// over its card.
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
        UseMnemonic = false,
    };

    /// <summary>
    /// Subdued, smaller helper text with a fixed 52-pixel height, which leaves room for about two
    /// lines.
    /// </summary>
    private Label Note(string text) => new()
    {
        Text = text,
        Font = new Font("Segoe UI", 9F),
        AutoSize = false,
        Height = 52,
        Padding = new Padding(2, 6, 0, 0),
        ForeColor = theme.SubText,
        UseMnemonic = false,
    };

    private ToggleSwitch Toggle(bool value, Action<bool> apply)
    {
        // Checked is set in the initializer before the handler is attached, so the starting value
        // does not trigger a save.
        var toggle = new ToggleSwitch(theme) { Checked = value };
        toggle.CheckedChanged += (_, _) =>
        {
            // The caller's setter runs first, so Changed saves the value just written.
            apply(toggle.Checked);
            Changed();
        };
        return toggle;
    }

    // Pages content ------------------------------------------------------------

    private Panel BuildCapturePage()
    {
        var page = NewPage("Capture", out var add);

        add(Section("While selecting"));
        // Each card is built by chaining Add calls, one SettingRow per option, with the row's
        // control on the right.
        add(new Card(theme)
            .Add(new SettingRow(theme, "Magnifier", "A pixel loupe with coordinates and color. Press C to copy the color.",
                Toggle(Settings.ShowMagnifier, v => Settings.ShowMagnifier = v)))
            .Add(new SettingRow(theme, "Window detection", "Hover a window and click once to capture exactly that window.",
                Toggle(Settings.DetectWindows, v => Settings.DetectWindows = v))));

        add(Section("Screenshot"));
        add(new Card(theme).Add(new SettingRow(theme,
            "Include the mouse pointer", "Draws the pointer into captured screenshots.",
            Toggle(Settings.CaptureCursor, v => Settings.CaptureCursor = v))));

        add(Section("Privacy"));
        // A row control does not have to be a setting; here it is a button that opens an external
        // web page.
        var blurfacesLink = new PillButton(theme, "FacePrivacy.ai", 128, secondary: false);
        blurfacesLink.Click += (_, _) => ImageOutput.OpenUrl("https://faceprivacy.ai/blur/");
        add(new Card(theme)
            .Add(new SettingRow(theme, "Blur names automatically",
                "Blurs text that looks like a person's name as you capture. Ctrl+Z brings it back.",
                Toggle(Settings.AutoBlurNames, v => Settings.AutoBlurNames = v)))
            .Add(new SettingRow(theme, "Blur faces · FacePrivacy.ai",
                "Press F to blur every face, or paint over one with the blur brush (U). Runs on your PC.",
                blurfacesLink)));

        return page;
    }

    private Panel BuildShortcutsPage()
    {
        // Local factory for hotkey fields: it sets the current key before subscribing, then writes
        // back and commits on every change.
        HotkeyBox Box(Keys value, Action<Keys> apply)
        {
            var box = new HotkeyBox(theme) { Hotkey = value };
            box.HotkeyChanged += (_, _) =>
            {
                apply(box.Hotkey);
                Changed();
            };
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
        var list = new Card(theme);
        // Each row holds a label followed by the keycap pieces to show; "/" separates alternatives
        // such as Ctrl+C or Enter.
        string[][] keys =
        {
            new[] { "Copy and close", "Ctrl", "C", "/", "Enter" },
            new[] { "Save", "Ctrl", "S" },
            new[] { "Upload and copy the link", "Ctrl", "D" },
            new[] { "Search similar images", "Ctrl", "K" },
            new[] { "Pin to screen", "Ctrl", "T" },
            new[] { "Copy text (OCR)", "Ctrl", "Shift", "C" },
            new[] { "Text: bold, italic", "Ctrl", "B", "/", "Ctrl", "I" },
            new[] { "Text: align left, center, right", "Ctrl", "L", "E", "R" },
            new[] { "Text: smaller, larger", "Ctrl", "[", "/", "Ctrl", "]" },
            new[] { "Undo, redo", "Ctrl", "Z", "/", "Ctrl", "Y" },
            new[] { "Tools: pen, line, arrow, rectangle, ellipse, marker, text, number, pixelate", "P", "L", "A", "R", "E", "M", "T", "N", "B" },
            new[] { "Stroke or font size", "Mouse wheel" },
            new[] { "Move the selection, resize with Shift", "←", "↑", "→", "↓" },
            new[] { "Select a whole monitor", "Ctrl", "A" },
            new[] { "Close", "Esc" },
        };
        foreach (var row in keys)
        {
            // The range drops the label, leaving only the keycaps, so "Save" becomes Ctrl, S.
            var combo = row[1..];
            // Long combos get a wider chip: the tools row has 9 pieces and gets 330, while "Undo,
            // redo" has 5 and stays at 240.
            var chip = new KeycapLabel(theme, combo) { Width = combo.Length > 6 ? 330 : 240 };
            // A null subtitle gives a label-only row for the chip.
            list.Add(new SettingRow(theme, row[0], null, chip));
        }
        add(list);

        return page;
    }

    private Panel BuildSavingPage()
    {
        var page = NewPage("Saving", out var add);

        var folder = new FieldBox(theme);
        folder.Box.Text = Settings.SaveFolder;
        folder.Box.TextChanged += (_, _) =>
        {
            // Blank or whitespace-only text is ignored, so clearing the box while typing keeps the
            // last folder saved; other text is saved trimmed.
            if (folder.Box.Text.Trim().Length == 0) return;
            Settings.SaveFolder = folder.Box.Text.Trim();
            Changed();
        };
        var browse = new PillButton(theme, "Browse…", 100, secondary: false);
        browse.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "Choose where screenshots are saved",
                UseDescriptionForTitle = true,
                SelectedPath = Settings.SaveFolder,
            };
            // Setting the box text raises TextChanged, so a folder picked in the dialog is saved
            // through the same handler as typed text.
            if (dialog.ShowDialog(this) == DialogResult.OK) folder.Box.Text = dialog.SelectedPath;
        };
        var open = new PillButton(theme, "Open", 80, secondary: false);
        open.Click += (_, _) => ImageOutput.OpenFolder(Settings.SaveFolder);

        // The path box stretches while Browse and Open keep their widths on the right.
        var folderRow = new FlowRow(theme, folder, browse, open);

        // Declared before the pattern handler so that handler can refresh the row, which is only
        // created afterward.
        SettingRow? nameRow = null;
        var pattern = new FieldBox(theme);
        pattern.Box.Text = Settings.FileNamePattern;
        pattern.Box.TextChanged += (_, _) =>
        {
            Settings.FileNamePattern = pattern.Box.Text;
            Changed();
            nameRow?.RefreshText();
        };
        // The subtitle is a lambda, so each refresh rebuilds the preview from the current pattern
        // and the time of that refresh.
        nameRow = new SettingRow(theme, "File name",
            () => $"Date parts go in braces, like {{yyyy-MM-dd}}.  Preview: "
                + $"{ImageOutput.BuildFileName(Settings.FileNamePattern, DateTime.Now)}{ImageOutput.Extension}",
            pattern, tall: true);

        add(Section("Location"));
        add(new Card(theme)
            .Add(new SettingRow(theme, "Screenshots folder", "Used for quick saves, full-screen captures and automatic copies.", folderRow, tall: true))
            .Add(nameRow));

        // Lowercase values stored in the settings, in the same order as the segment labels below,
        // so a segment index maps directly to a value.
        string[] formats = { "png", "jpg", "bmp" };
        var format = new Segmented(theme, 72, "PNG", "JPG", "BMP")
        {
            SelectedIndex = Math.Max(0, Array.IndexOf(formats, Settings.ImageFormat)),
        };

        // Stored quality values by segment position; a stored value not in the list, such as 90,
        // shows as the 75 segment until the user picks one.
        int[] qualities = { 75, 85, 92, 100 };
        var quality = new Segmented(theme, 64, "75", "85", "92", "100")
        {
            SelectedIndex = Math.Max(0, Array.IndexOf(qualities, Settings.JpegQuality)),
            Enabled = Settings.ImageFormat == "jpg",
        };

        format.SelectedChanged += (_, _) =>
        {
            Settings.ImageFormat = formats[format.SelectedIndex];
            quality.Enabled = Settings.ImageFormat == "jpg";
            Changed();
            // The name preview appends ImageOutput.Extension, so it is rebuilt when the format
            // changes.
            nameRow.RefreshText();
        };
        quality.SelectedChanged += (_, _) =>
        {
            Settings.JpegQuality = qualities[quality.SelectedIndex];
            Changed();
        };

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

    private Panel BuildCloudPage()
    {
        var page = NewPage("Cloud & AI", out var add);

        // Uploads --------------------------------------------------------------
        var lifetimes = Uploader.Lifetimes.Select(l => l.Item1).ToArray();
        // The labels are fixed text and must stay in the same order as Uploader.Lifetimes, because
        // the selected index is used directly into lifetimes.
        var lifetime = new Segmented(theme, 80, "1 h", "12 h", "24 h")
        {
            SelectedIndex = Math.Max(0, Array.IndexOf(lifetimes, Uploader.Normalize(Settings.UploadLifetime))),
        };
        lifetime.SelectedChanged += (_, _) =>
        {
            Settings.UploadLifetime = lifetimes[lifetime.SelectedIndex];
            Changed();
        };

        add(Section("Uploads"));
        add(new Card(theme).Add(new SettingRow(theme, "Delete uploaded links after",
            "Uploads go to fortefile.com, encrypted on your PC first. Delete one sooner from Recent uploads in the tray menu.",
            lifetime, tall: true)));

        // SyncNode key ---------------------------------------------------------
        var keyHelp = "From syncnode.ai/api_keys. Save your Replicate token there too.";
        // Captured by the key row's subtitle lambda; later handlers reassign it and refresh the
        // row to change the text shown.
        var keyStatus = AiService.HasKey
            ? "Saved and encrypted for your Windows account. Use Check to see your balance."
            : keyHelp;

        SettingRow? keyRow = null;

        var key = new FieldBox(theme);
        // The key is masked on screen like a password.
        key.Box.UseSystemPasswordChar = true;
        key.Box.Text = AiService.ApiKey ?? "";
        Native.SetCueBanner(key.Box, "SyncNode API key");
        key.Box.TextChanged += (_, _) =>
        {
            // Unlike other fields this only saves, without calling host.ApplySettings.
            AiService.ApiKey = key.Box.Text;
            Settings.Save();
            keyStatus = key.Box.Text.Trim().Length == 0 ? keyHelp : "Saved and encrypted for your Windows account. Use Check to see your balance.";
            keyRow?.RefreshText();
        };

        var check = new PillButton(theme, "Check", 84, secondary: true);
        // Async handler: the status shows "Checking…" while the balance request is awaited, and
        // the result or a friendly error replaces it.
        check.Click += async (_, _) =>
        {
            var apiKey = AiService.ApiKey;
            // With no stored key there is nothing to check, so the help text is shown again
            // instead of sending a request.
            if (apiKey == null)
            {
                keyStatus = keyHelp;
                keyRow?.RefreshText();
                return;
            }

            keyStatus = "Checking…";
            keyRow?.RefreshText();
            try
            {
                var balance = await SyncNodeClient.BalanceAsync(apiKey);
                // A returned balance is shown with two decimals, for example 3.5 becomes "$3.50";
                // a null balance still counts as connected.
                keyStatus = balance is { } d ? $"Connected · balance ${d:0.00}" : "Connected.";
            }
            catch (Exception ex) { keyStatus = AiService.Friendly(ex); }

            // The window may have been closed while the request was pending, so the row is only
            // refreshed if the form still exists.
            if (!IsDisposed) keyRow?.RefreshText();
        };

        var getKey = new PillButton(theme, "Get a key", 104, secondary: false);
        getKey.Click += (_, _) => ImageOutput.OpenUrl("https://syncnode.ai/api_keys");

        // Key, Check and Get a key share one row; the subtitle always shows the current keyStatus.
        keyRow = new SettingRow(theme, "SyncNode API key", () => keyStatus,
            new FlowRow(theme, key, check, getKey), tall: true);

        add(Section("SyncNode"));
        add(new Card(theme).Add(keyRow));

        // Edit -----------------------------------------------------------------
        var editKeys = AiService.EditModels.Select(m => m.Key).Append("custom").ToArray();
        var editModel = new Segmented(theme, 150, AiService.EditModels.Select(m => m.Label).Append("Custom").ToArray())
        {
            SelectedIndex = Math.Max(0, Array.IndexOf(editKeys, Settings.AiEditModel)),
        };
        editModel.SelectedChanged += (_, _) =>
        {
            Settings.AiEditModel = editKeys[editModel.SelectedIndex];
            Changed();
        };

        var videoKeys = AiService.VideoModels.Select(m => m.Key).Append("custom").ToArray();
        var videoModel = new Segmented(theme, 130, AiService.VideoModels.Select(m => m.Label).Append("Custom").ToArray())
        {
            SelectedIndex = Math.Max(0, Array.IndexOf(videoKeys, Settings.AiVideoModel)),
        };
        videoModel.SelectedChanged += (_, _) =>
        {
            Settings.AiVideoModel = videoKeys[videoModel.SelectedIndex];
            Changed();
        };

        // Only 5 and 10 seconds are offered; any stored duration of 10 or more shows as 10 s,
        // anything lower, such as 7, as 5 s.
        var length = new Segmented(theme, 72, "5 s", "10 s")
        {
            SelectedIndex = Settings.AiVideoDuration >= 10 ? 1 : 0,
        };
        length.SelectedChanged += (_, _) =>
        {
            // The chosen segment writes back exactly 5 or 10.
            Settings.AiVideoDuration = length.SelectedIndex == 1 ? 10 : 5;
            Changed();
        };

        add(Section("Edit with AI"));
        add(new Card(theme)
            .Add(new SettingRow(theme, "Model", "Kontext is great at precise edits; Nano Banana at bigger changes.", editModel, tall: true))
            .Add(new SettingRow(theme, "Custom Replicate model", "Used when Custom is chosen: the model, and the name of its image input.",
                ModelRow(() => Settings.AiEditCustomModel, v => Settings.AiEditCustomModel = v,
                         () => Settings.AiEditCustomField, v => Settings.AiEditCustomField = v),
                tall: true)));

        add(Section("Make a video"));
        add(new Card(theme)
            .Add(new SettingRow(theme, "Model", "Videos are saved to your screenshots folder and copied, ready to paste.", videoModel, tall: true))
            .Add(new SettingRow(theme, "Length", "Seedance and Kling support 5 or 10 seconds.", length))
            .Add(new SettingRow(theme, "Custom Replicate model", "Used when Custom is chosen: the model, and the name of its image input.",
                ModelRow(() => Settings.AiVideoCustomModel, v => Settings.AiVideoCustomModel = v,
                         () => Settings.AiVideoCustomField, v => Settings.AiVideoCustomField = v),
                tall: true)));

        add(Note("Each run costs $0.02 on SyncNode plus the model's price on your Replicate account. The screenshot is sent inside the request; it's never posted publicly."));

        return page;
    }

    /// <summary>Model slug plus the name of its image input, as one row.</summary>
    private Control ModelRow(Func<string> getModel, Action<string> setModel, Func<string> getField, Action<string> setField)
    {
        // Each box is filled from its getter before its handler is attached, so building the row
        // does not save anything.
        var model = new FieldBox(theme);
        model.Box.Text = getModel();
        Native.SetCueBanner(model.Box, "owner/model-name");
        model.Box.TextChanged += (_, _) =>
        {
            setModel(model.Box.Text);
            Changed();
        };

        // Passed to FlowRow as a trailing control, so the input-name box keeps this fixed width on
        // the right while the model box takes the remaining space.
        var field = new FieldBox(theme) { Width = 190 };
        field.Box.Text = getField();
        Native.SetCueBanner(field.Box, "image input name");
        field.Box.TextChanged += (_, _) =>
        {
            setField(field.Box.Text);
            Changed();
        };

        return new FlowRow(theme, model, field);
    }

    private Panel BuildGeneralPage()
    {
        var page = NewPage("General", out var add);

        add(Section("General"));
        add(new Card(theme)
            .Add(new SettingRow(theme, "Start with Windows", "Keeps LiteShot in the tray so PrtScn always works.",
                Toggle(StartupRegistration.IsEnabled, StartupRegistration.Set)))
            .Add(new SettingRow(theme, "Notifications", "Shows a notification after saving, uploading or recognizing text.",
                Toggle(Settings.ShowNotifications, v => Settings.ShowNotifications = v))));

        // Local function so the idle text can be rebuilt with the current version and the last
        // check time, formatted with the general date pattern.
        string IdleStatus() => Updater.Configured
            ? $"You have version {Updater.CurrentVersion}." + (Settings.LastUpdateCheck is { } c ? $" Last checked {c:g}." : "")
            : "Updates aren't set up in this build yet.";

        add(Section("Updates"));
        var updateStatus = IdleStatus();
        SettingRow? updateRow = null;
        // Holds the release found by the last check and decides what the button does: null means
        // check, non-null means download and install.
        UpdateInfo? available = null;

        // Every status change goes through here so the row is refreshed only while the form still
        // exists, including after awaits.
        void SetStatus(string text)
        {
            updateStatus = text;
            if (!IsDisposed) updateRow?.RefreshText();
        }

        var checkNow = new PillButton(theme, "Check now", 116, secondary: false) { Enabled = Updater.Configured };
        // A two-step button: the first click checks and, if a release is found, relabels itself
        // "Install"; the next click downloads and installs it.
        checkNow.Click += async (_, _) =>
        {
            // The button is disabled while a check or download is running, which also blocks a
            // second click from starting another run.
            if (!checkNow.Enabled) return;
            checkNow.Enabled = false;
            try
            {
                if (available == null)
                {
                    SetStatus("Checking…");
                    var result = await Task.Run(() => Updater.CheckAsync());
                    available = result;
                    // The check time is recorded only after CheckAsync returns without throwing,
                    // so failed attempts leave the previous time.
                    Settings.LastUpdateCheck = DateTime.Now;
                    Settings.Save();

                    if (available == null)
                    {
                        SetStatus($"LiteShot {Updater.CurrentVersion} is the latest version.");
                        return;
                    }

                    var notes = string.IsNullOrWhiteSpace(available.Notes) ? "" : $" {available.Notes.Trim()}";
                    SetStatus($"Version {available.Version} is available.{notes}");
                    checkNow.Text = "Install";
                    // Repaints the button so the new "Install" caption shows.
                    checkNow.Invalidate();
                    return;
                }

                // Copied to a local so the progress callback uses this release even if available
                // changes later.
                var release = available;
                var shown = -1;
                // Progress is created on the UI thread, so its callback can update the row; it
                // turns a 0–1 fraction into whole percent, for example 0.423 becomes 42.
                var progress = new Progress<double>(p =>
                {
                    var percent = (int)(p * 100);
                    // Only a change in whole percent updates the status, so many reports at 42%
                    // produce a single refresh.
                    if (percent != shown) { shown = percent; SetStatus($"Downloading version {release.Version}… {percent}%"); }
                });

                var path = await Task.Run(() => Updater.DownloadAsync(release, Updater.IsInstalled, progress));

                SetStatus("Installing… LiteShot will restart in a moment.");
                host.InstallUpdate(path);
            }
            catch (Exception ex)
            {
                // Update errors keep their own message, network failures and timeouts get a
                // connection hint, and any other error shows its raw message.
                SetStatus(ex is UpdateException ? ex.Message
                    : ex is HttpRequestException or TaskCanceledException
                        ? "Couldn't reach the update server. Check your connection and try again."
                        : ex.Message);
            }
            finally
            {
                // Runs after the early returns as well, so the button is enabled again whenever a
                // step finishes, unless the window has closed.
                if (!IsDisposed) checkNow.Enabled = true;
            }
        };

        updateRow = new SettingRow(theme, "Check for updates", () => updateStatus, checkNow);

        var autoUpdate = Toggle(Settings.AutoUpdate, v => Settings.AutoUpdate = v);
        // Auto-update cannot be turned on or off when updates are not configured, matching the
        // Check now button.
        autoUpdate.Enabled = Updater.Configured;

        add(new Card(theme)
            .Add(new SettingRow(theme, "Update automatically", "Checks every few hours and installs signed updates while LiteShot is idle.", autoUpdate))
            .Add(updateRow));

        add(Section("About"));
        var openFolder = new PillButton(theme, "Open folder", 120, secondary: false);
        openFolder.Click += (_, _) => ImageOutput.OpenFolder(AppSettings.Directory);

        // Shows major.minor.build from the assembly version, or "1.0.0" if the assembly has no
        // version.
        var version = typeof(SettingsForm).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        add(new Card(theme)
            .Add(new SettingRow(theme, "LiteShot " + version,
                "© 2026 Cydarel, LLC. The classic two-click screenshot tool, rebuilt with a glass interface.", null))
            .Add(new SettingRow(theme, "Uploads", "Encrypted on fortefile.com, and deleted when your chosen time is up.", null))
            .Add(new SettingRow(theme, "Settings file", AppSettings.Directory, openFolder)));

        return page;
    }

    // Shared widgets -----------------------------------------------------------

    /// <summary>Label + control on the left, buttons on the right, one row tall.</summary>
    private sealed class FlowRow : Panel
    {
        private readonly Control field;
        private readonly Control[] buttons;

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

            // An 8-pixel gap scaled by the monitor's DPI: at 144 DPI it is 12 pixels.
            var gap = (int)(8 * DeviceDpi / 96F);
            var x = Width;
            // Buttons are placed from the right edge toward the left and centered vertically, so
            // the first button passed ends up leftmost.
            foreach (var button in buttons.Reverse())
            {
                x -= button.Width;
                button.SetBounds(x, (Height - button.Height) / 2, button.Width, button.Height);
                x -= gap;
            }
            // The field takes whatever width is left, but never less than 40; at 96 DPI with width
            // 600 and buttons of 100 and 80, the field gets 404.
            field.SetBounds(0, 0, Math.Max(40, x), Height);
        }
    }

    /// <summary>Icon + name + subtitle at the top of the sidebar.</summary>
    private sealed class HeaderPanel : Panel
    {
        private readonly SettingsTheme theme;

        public HeaderPanel(SettingsTheme theme)
        {
            this.theme = theme;
            Height = 72;
            // Double buffering avoids flicker, since the header is painted by hand on each paint.
            DoubleBuffered = true;
            BackColor = theme.Window;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            var scale = DeviceDpi / 96F;
            // Icon size follows the display DPI: 32 pixels at 96 DPI, 48 at 144.
            var size = (int)(32 * scale);

            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

            // An icon of the requested size is made from the app icon, drawn, and disposed right
            // away.
            using (var app = new Icon(TrayApp.AppIcon, new Size(size, size)))
                g.DrawIcon(app, new Rectangle((int)(14 * scale), (Height - size) / 2, size, size));

            var left = (int)(56 * scale);

            using var nameFont = new Font("Segoe UI Semibold", 12F);
            using var subFont = new Font("Segoe UI", 8.5F);
            var nameHeight = TextRenderer.MeasureText(g, "LiteShot", nameFont).Height;
            // "Ag" is measured because it has both a tall letter and a letter that drops below the
            // line, giving a full line height for the subtitle.
            var subHeight = TextRenderer.MeasureText(g, "Ag", subFont).Height;
            // The name and subtitle are centered together as one block in the panel's height.
            var top = (Height - nameHeight - subHeight) / 2;

            TextRenderer.DrawText(g, "LiteShot", nameFont, new Point(left, top), theme.Text, TextFormatFlags.NoPadding);
            // The subtitle starts directly below the measured height of the name line.
            TextRenderer.DrawText(g, "by Cydarel, LLC", subFont, new Point(left, top + nameHeight), theme.SubText, TextFormatFlags.NoPadding);
        }
    }
}
