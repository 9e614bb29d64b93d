using System.Drawing.Drawing2D;

namespace LiteShot;

/// <summary>
/// A captured area pinned on top of everything, where it was taken, at 1:1. Drag moves it, the
/// wheel zooms about the cursor, Ctrl+wheel changes its opacity, double-click or Esc closes it,
/// Ctrl+C copies and Ctrl+S saves. The form owns the image and disposes it.
///
/// Click-through makes the pin ignore the mouse (WS_EX_TRANSPARENT on a layered window); since the
/// pin then can't be clicked, the tray's "Make pins clickable" turns it back off.
/// </summary>
internal sealed class PinForm : Form
{
    const int WS_EX_LAYERED = 0x80000;
    const int WS_EX_TRANSPARENT = 0x20;

    readonly Bitmap image;
    readonly ContextMenuStrip menu;
    readonly ToolStripMenuItem clickThroughItem;
    float zoom = 1f;
    Point dragFrom;
    bool clickThrough;
    double opacityBefore = 1;

    public PinForm(Bitmap image, Point screenLocation)
    {
        this.image = image;
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        Location = screenLocation;
        ClientSize = image.Size;
        DoubleBuffered = true;
        KeyPreview = true;
        Text = "LiteShot pin";

        menu = new ContextMenuStrip { Renderer = new ModernMenuRenderer() };
        clickThroughItem = new ToolStripMenuItem("Click through", null, (_, _) => ClickThrough = true);
        menu.Items.AddRange(new ToolStripItem[]
        {
            new ToolStripMenuItem("Copy", null, (_, _) => Copy()) { ShortcutKeyDisplayString = "Ctrl+C" },
            new ToolStripMenuItem("Save…", null, (_, _) => Save()) { ShortcutKeyDisplayString = "Ctrl+S" },
            clickThroughItem,
            new ToolStripSeparator(),
            new ToolStripMenuItem("Close", null, (_, _) => Close()) { ShortcutKeyDisplayString = "Esc" },
        });
        foreach (var item in menu.Items.OfType<ToolStripMenuItem>())
            item.Padding = new Padding(4, 5, 4, 5);
        ModernMenuRenderer.Attach(menu);
        ContextMenuStrip = menu;
    }

    /// <summary>
    /// While on, the pin lets every click through to what lies below and is drawn see-through.
    /// </summary>
    public bool ClickThrough
    {
        get => clickThrough;
        set
        {
            if (value == clickThrough) return;
            clickThrough = value;
            clickThroughItem.Checked = value;
            if (value) { opacityBefore = Opacity; Opacity = 0.6; }
            else Opacity = opacityBefore;
            // CreateParams adds the bits; kept there, they survive WinForms' own style updates for
            // Opacity.
            UpdateStyles();
        }
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            if (clickThrough) cp.ExStyle |= WS_EX_LAYERED | WS_EX_TRANSPARENT;
            return cp;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // 1:1 is copied pixel for pixel; zoomed views are smoothed.
        g.InterpolationMode = zoom == 1f ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.DrawImage(image, ClientRectangle);
        using var pen = new Pen(SystemTheme.Accent);
        g.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left) dragFrom = e.Location;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (e.Button == MouseButtons.Left)
            Location = new Point(Left + e.X - dragFrom.X, Top + e.Y - dragFrom.Y);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button == MouseButtons.Left) Close();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        int notches = e.Delta / 120;
        if (notches == 0) return;
        if ((ModifierKeys & Keys.Control) != 0)
        {
            Opacity = Math.Clamp(Opacity + notches * 0.1, 0.2, 1.0);
            return;
        }
        float next = Math.Clamp(zoom * (float)Math.Pow(1.1, notches), 0.1f, 8f);
        // The image point under the cursor stays under the cursor.
        float k = next / zoom;
        var size = new Size(Math.Max(1, (int)Math.Round(image.Width * next)), Math.Max(1, (int)Math.Round(image.Height * next)));
        var location = new Point(Left + (int)Math.Round(e.X - e.X * k), Top + (int)Math.Round(e.Y - e.Y * k));
        zoom = next;
        Bounds = new Rectangle(location, SizeFromClientSize(size));
        Invalidate();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        switch (e.KeyData)
        {
            case Keys.Escape: Close(); break;
            case Keys.Control | Keys.C: Copy(); break;
            case Keys.Control | Keys.S: Save(); break;
            default: return;
        }
        e.Handled = true;
    }

    void Copy()
    {
        try { ImageOutput.CopyToClipboard(image); } catch { /* ignore */ }
    }

    void Save()
    {
        try { ImageOutput.SaveWithDialog(this, image); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Couldn't save the screenshot", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            image.Dispose();
            menu.Dispose();
        }
        base.Dispose(disposing);
    }
}
