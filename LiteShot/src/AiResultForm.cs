/*
 * Shows what an AI edit made of a screenshot: the edited image in a zoomable, pannable canvas,
 * the prompt above it, and buttons to compare, copy and save. Holding Compare shows the original
 * in its own canvas until the button is let go. The form owns both bitmaps from the moment
 * TrayApp hands them over and disposes them when it closes.
 */
namespace LiteShot;

/// <summary>The result of an AI edit, ready to copy or save.</summary>
internal sealed class AiResultForm : Form
{
    readonly TrayApp host;
    readonly Bitmap original, edited;
    readonly ImageViewerForm.Canvas before, after;
    readonly Label hint;

    public AiResultForm(TrayApp host, Bitmap original, Bitmap edited, string prompt)
    {
        this.host = host;
        this.original = original;
        this.edited = edited;
        var theme = new SettingsTheme();

        Text = "LiteShot — AI edit";
        Icon = TrayApp.AppIcon;
        Font = new Font("Segoe UI", 10);
        KeyPreview = true;
        BackColor = theme.Dark ? Color.FromArgb(24, 24, 26) : Color.FromArgb(236, 236, 240);
        ForeColor = theme.Text;
        MinimumSize = new Size(420, 320);
        var workingArea = Screen.FromPoint(Cursor.Position).WorkingArea;
        Size = new Size((int)(workingArea.Width * 0.7), (int)(workingArea.Height * 0.75));
        StartPosition = FormStartPosition.CenterScreen;

        after = new ImageViewerForm.Canvas(edited) { BackColor = BackColor, Dock = DockStyle.Fill };
        before = new ImageViewerForm.Canvas(original) { BackColor = BackColor, Dock = DockStyle.Fill, Visible = false };

        var top = new Label
        {
            Text = "“" + prompt + "”",
            Dock = DockStyle.Top,
            Height = 34,
            AutoEllipsis = true,
            UseMnemonic = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(10, 0, 10, 0),
            BackColor = theme.Window,
        };

        var compare = new Button { Text = "Hold to compare", AutoSize = true };
        // The original shows only while the button is held down.
        compare.MouseDown += (_, _) => ShowOriginal(true);
        compare.MouseUp += (_, _) => ShowOriginal(false);
        compare.MouseLeave += (_, _) => ShowOriginal(false);
        var copy = new Button { Text = "Copy", AutoSize = true };
        copy.Click += (_, _) => Copy();
        var save = new Button { Text = "Save…", AutoSize = true };
        save.Click += (_, _) => Save();
        hint = new Label { AutoSize = true, UseMnemonic = false, ForeColor = theme.SubText, Margin = new Padding(10, 8, 0, 0) };

        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            Padding = new Padding(8, 6, 8, 6),
            BackColor = theme.Window,
            WrapContents = false,
        };
        bar.Controls.AddRange([compare, copy, save, hint]);

        // Docked last-added first, so the bars take their edges and the canvases fill the rest.
        Controls.Add(after);
        Controls.Add(before);
        Controls.Add(top);
        Controls.Add(bar);
        Shown += (_, _) => { after.Fit(); after.Focus(); };
    }

    void ShowOriginal(bool on)
    {
        before.Visible = on;
        after.Visible = !on;
    }

    void Copy()
    {
        try { ImageOutput.CopyToClipboard(edited); hint.Text = "Copied the edited image"; }
        catch { hint.Text = "Couldn't copy — the clipboard is busy"; }
    }

    void Save()
    {
        if (ImageOutput.SaveWithDialog(this, edited) is { } path) host.NotifySaved(path);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.Escape: Close(); return true;
            case Keys.C | Keys.Control: Copy(); return true;
            case Keys.S | Keys.Control: Save(); return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Native.ApplyWindowChrome(Handle, new SettingsTheme().Dark, 2, true);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        original.Dispose();
        edited.Dispose();
    }
}
