/*
 * Builds an overlay around a stitched full-page image, scrolls it, hands off to a scrolling
 * capture, scans the page for personal info in tiles, and keeps the text bar's style defaults.
 * ForPage makes a canvas taller than the desktop by scrollMax and sets page. Scrolling then only
 * shifts the monitor rectangles and mouse Y by scrollY, so shapes stay in canvas coordinates.
 * ScrollMessage rewrites mouse messages before normal handling, and ScrollTo replays a mouse move
 * so hover state follows the content. TextTarget picks the text shape the bar edits, and
 * LoadTextDefaults and SaveTextDefaults map the style fields to and from settings strings.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

#nullable enable

namespace LiteShot.Overlay;

// ============================================================
// Full-page captures, scrolling, and the text bar's state
// ============================================================
internal sealed partial class CaptureOverlay
{
    #region Full page

    /// <summary>
    /// Turns `pageImage` — a whole scrolling area, captured by the tray app —
    /// into an overlay you can scroll, annotate and save like any other image.
    ///
    /// The canvas is the desktop made taller by the extra page height: the
    /// desktop is split where the capture ends, and the page is drawn in
    /// place of the captured area. `note` is added to the scroll hint.
    /// </summary>
    public static CaptureOverlay ForPage(TrayApp? host, Bitmap pageImage, Rectangle area, Bitmap backdrop, Rectangle virt, string? note)
    {
        // The capture's offset from the virtual screen's origin, which is where the page sits on
        // the canvas.
        int x0 = area.X - virt.X, y0 = area.Y - virt.Y;
        // The extra canvas height, 0 when the page is no taller than the area. A 5000-row page in
        // a 1000-row area gives 4000.
        int scrollMax = Math.Max(0, pageImage.Height - area.Height);

        Bitmap composite = new(virt.Width, virt.Height + scrollMax, PixelFormat.Format32bppPArgb);
        composite.SetResolution(96, 96);
        using (Graphics g = Graphics.FromImage(composite))
        {
            // SourceCopy replaces pixels instead of blending them, and nearest-neighbour sampling
            // with half-pixel offset keeps the 1:1 copies exact.
            g.CompositingMode = CompositingMode.SourceCopy;
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            // Any area neither the backdrop nor the page covers shows this dark fill.
            g.Clear(Color.FromArgb(24, 24, 27));
            // Desktop above and below the capture, with the capture in it.
            int above = Math.Min(virt.Height, y0 + area.Height);
            g.DrawImage(backdrop, new Rectangle(0, 0, virt.Width, above), 0, 0, virt.Width, above, GraphicsUnit.Pixel);
            g.DrawImage(backdrop, new Rectangle(0, above + scrollMax, virt.Width, virt.Height - above), 0, above, virt.Width, virt.Height - above, GraphicsUnit.Pixel);
            g.DrawImage(pageImage, new Rectangle(x0, y0, pageImage.Width, pageImage.Height), 0, 0, pageImage.Width, pageImage.Height, GraphicsUnit.Pixel);
        }

        CaptureOverlay o = new(host, composite, virt, [], new Rectangle(area.X, area.Y, pageImage.Width, pageImage.Height))
        {
            page = new Rectangle(x0, y0, pageImage.Width, pageImage.Height),
            scrollMax = scrollMax,
        };
        // Keep the unscrolled monitor rectangles; scrolling moves the
        // monitors relative to these.
        o.screenMonitors = o.monitors.ToArray();
        // The monitor showing the page sets the view height and carries the scroll bar.
        o.pageMonitor = o.MonitorIndexAt(o.page.Value.Location);
        // A page is already a scrolling capture, so that button goes.
        ToolGroup? cap = o.actions.GroupOf(o.scrollButton);
        if (cap != null) o.actions.Groups.Remove(cap);
        // The hint is anchored near the page's top-left, inset at most 240 across and
        // 140 down.
        o.flashAnchor = new Point(x0 + Math.Min(pageImage.Width / 3, 240), y0 + Math.Min(area.Height / 2, 140));
        o.LongFlash(note == null ? "Scroll to see the whole page" : note + " · scroll to see the page", o.flashAnchor);
        return o;
    }

    /// <summary>
    /// Asks the user to pick what to scroll-capture, with a hint saying so.
    /// </summary>
    public void PickForScrolling()
    {
        pickForScrolling = true;
        // The hint is anchored at the cursor.
        LongFlash("Select the area to scroll, or click a window", mouse);
    }

    /// <summary>
    /// Like ShowFlash, but with a longer interval and a chosen anchor point.
    /// </summary>
    private void LongFlash(string text, Point anchor)
    {
        ShowFlash(text);
        flashAnchor = anchor;
        flashTimer.Interval = 2600;
        // Restored when the flash ends, wherever the flash came from.
        flashTimer.Tick += ResetFlashInterval;
    }

    private void StartScrollCapture()
    {
        // A page overlay is already a scrolling capture and can't start another.
        if (closing || page != null) return;
        if (host == null) { ShowFlash("Scrolling capture needs the tray app"); return; }

        // No selection yet: use the window under the cursor.
        Rectangle area = hasSel ? sel : hoverWindow ?? Rectangle.Empty;
        // Nothing to scroll, or an area under Px(80) on either side, is refused with a hint
        // instead.
        if (area.IsEmpty) { ShowFlash("Select the area that scrolls first"); return; }
        if (area.Width < Px(80) || area.Height < Px(80)) { ShowFlash("Select a bigger area to scroll"); return; }

        // Converts overlay client coordinates to screen coordinates by adding the virtual screen's
        // origin.
        Rectangle screen = new(area.X + virt.X, area.Y + virt.Y, area.Width, area.Height);
        // The overlay closes before the tray app starts, so it doesn't cover the area being
        // captured.
        CloseOverlay();
        host.StartScrollCapture(screen);
    }
    #endregion

    #region Scrolling

    private void ScrollTo(int y)
    {
        // Clamped to the scrollable range; scrolling to the current position does nothing.
        y = Math.Clamp(y, 0, scrollMax);
        if (y == scrollY || closing) return;
        int dy = y - scrollY;
        scrollY = y;
        // Each monitor rectangle moves down by y on the canvas, so the visible part of the canvas
        // follows the scroll.
        for (int i = 0; i < monitors.Length && i < screenMonitors.Length; i++)
            monitors[i] = new Rectangle(screenMonitors[i].X, screenMonitors[i].Y + y, screenMonitors[i].Width, screenMonitors[i].Height);
        HideTooltip();
        base.Invalidate();
        // The whole window repaints, so the cached partial-repaint rectangles are reset.
        lastFrame = lastMag = lastFlash = lastTip = lastBrush = Rectangle.Empty;
        // The cursor now points at different content; treat it as a move.
        OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, mouse.X, mouse.Y + dy, 0));
        UpdateView(true);
    }

    private void ScrollBy(int dy) => ScrollTo(scrollY + dy);

    /// <summary>
    /// If the page's monitor wasn't found, the view height falls back to the client height minus
    /// the extra page height.
    /// </summary>
    private int ViewHeight => pageMonitor >= screenMonitors.Length
        ? client.Height - scrollMax
        : screenMonitors[pageMonitor].Height;

    private bool HandleScrollKey(Keys k)
    {
        // A page step is 85% of the view so some context stays on screen; a 1080-row view steps
        // 918 rows.
        int step = (int)(ViewHeight * 0.85f);
        switch (k)
        {
            case Keys.Space:
            case Keys.PageDown:
                ScrollBy(step);
                return true;
            case Keys.PageUp:
            case Keys.Shift | Keys.Space:
                ScrollBy(-step);
                return true;
            case Keys.Home:
            case Keys.Control | Keys.Home:
                ScrollTo(0);
                return true;
            case Keys.End:
            case Keys.Control | Keys.End:
                ScrollTo(scrollMax);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The wheel (without Ctrl) scrolls the page; every other mouse message
    /// gets its client Y shifted into page coordinates.
    /// </summary>
    private bool ScrollMessage(ref Message m)
    {
        const int WM_MOUSEFIRST = 0x200, WM_MOUSEWHEEL = 0x20A, WM_XBUTTONDBLCLK = 0x20D, MK_CONTROL = 0x8;
        if (m.Msg == WM_MOUSEWHEEL && ((long)m.WParam & MK_CONTROL) == 0)
        {
            // The signed high word of wParam is the wheel delta. Each 120-unit notch scrolls
            // Px(100), and turning the wheel toward the user (negative delta) scrolls down.
            int delta = (short)(((long)m.WParam >> 16) & 0xFFFF);
            ScrollBy(-delta * Px(100) / 120);
            m.Result = IntPtr.Zero;
            return true;
        }
        // The wheel is excluded because its lParam holds screen coordinates; nothing is rewritten
        // while unscrolled.
        if (m.Msg >= WM_MOUSEFIRST && m.Msg <= WM_XBUTTONDBLCLK && m.Msg != WM_MOUSEWHEEL && scrollY != 0)
        {
            long lp = (long)m.LParam;
            int x = (short)(lp & 0xFFFF);
            int y = (short)((lp >> 16) & 0xFFFF) + scrollY;
            // x is masked to its low word so a negative x doesn't spill sign bits into the y half.
            m.LParam = (nint)(y << 16 | x & 0xFFFF);
        }
        return false;
    }

    private void DrawScrollBar(Graphics g)
    {
        // No bar when there's nothing to scroll or the page's monitor is unknown.
        if (scrollMax <= 0 || pageMonitor >= monitors.Length) return;
        Rectangle view = monitors[pageMonitor];
        float track = view.Height - 16 * S;
        // The thumb is proportional to the visible fraction, but at least 40*S. A 1000-row view
        // with scrollMax 4000 at S = 1 gives a track of 984 and a thumb of 984 × 1000 / 5000 ≈
        // 197.
        float thumb = Math.Max(40 * S, track * view.Height / (view.Height + scrollMax));
        // The thumb moves linearly from the track's start at scrollY = 0 to its end at scrollMax.
        float top = view.Top + 8 * S + (track - thumb) * scrollY / scrollMax;
        RectangleF r = new(view.Right - 11 * S, top, 6 * S, thumb);
        using (GraphicsPath path = Ui.RoundRect(r, r.Width / 2))
        using (var fill = new SolidBrush(Color.FromArgb(215, 255, 255, 255)))
        using (var edge = new Pen(Color.FromArgb(110, 0, 0, 0)))
        {
            g.FillPath(fill, path);
            g.DrawPath(edge, path);
        }
    }

    /// <summary>
    /// Cuts the page into overlapping tiles and looks for personal info in
    /// them off the UI thread.
    /// </summary>
    private Task<List<Redaction>> ScanPage(List<string> keywords)
    {
        // Only reached for page overlays, where page is set.
        Rectangle area = page!.Value;
        var tiles = new List<(Bitmap Tile, int Y)>();
        // Tiles are at most PageTile rows, with the last one cut at the page's bottom. Their
        // starts advance by a fixed stride, and the loop ends once a tile reaches the bottom.
        for (int ty = area.Top; ; )
        {
            int h = Math.Min(PageTile, area.Bottom - ty);
            // Owned copies so every tile is safe to read while the screen
            // keeps painting underneath.
            tiles.Add((shot.Clone(new Rectangle(area.X, ty, area.Width, h), shot.PixelFormat), ty));
            if (ty + h >= area.Bottom) break;
            ty += PageTile - PageTileOverlap;
        }

        // AccumulateAsync scans the tiles in turn, moves each hit to page coordinates, drops the
        // duplicates the overlaps find twice, and disposes the tiles.
        return Task.Run(() => AccumulateAsync(tiles, keywords.ToArray(), area));
    }
    #endregion

    #region Text bar

    /// <summary>
    /// The shape being edited takes priority; otherwise a selected text shape counts only while the
    /// Text tool is active.
    /// </summary>
    private TextShape? TextTarget
    {
        get
        {
            if (editing != null) return editing;
            return tool == Tool.Text && selectedShape is TextShape selected ? selected : null;
        }
    }

    private bool TextBarVisible => ChromeVisible && (TextTarget != null || tool == Tool.Text);

    private void LoadTextDefaults(AppSettings settings)
    {
        // A blank stored family falls back to a fixed default.
        textFamily = string.IsNullOrWhiteSpace(settings.TextFamily)
            ? "Segoe UI Semibold" : settings.TextFamily;
        textBold = settings.TextBold;
        textItalic = settings.TextItalic;
        // Stored strings that don't parse fall back to Left alignment and the Plain look.
        textAlign = Enum.TryParse(settings.TextAlign, out TextAlign a) ? a : TextAlign.Left;
        textLook = Enum.TryParse(settings.TextLook, out TextLook l) ? l : TextLook.Plain;
    }

    private void SaveTextDefaults(AppSettings settings)
    {
        settings.TextFamily = textFamily;
        settings.TextBold = textBold;
        settings.TextItalic = textItalic;
        // Enums are stored by name, matching the Enum.TryParse in LoadTextDefaults.
        settings.TextAlign = textAlign.ToString();
        settings.TextLook = textLook.ToString();
    }

    /// <summary>
    /// A new text shape takes the current colour, the text tool's live size, and the bar's style
    /// fields.
    /// </summary>
    private TextShape NewTextShape() => new()
    {
        Color = color, Size = LiveSize(Tool.Text),
        FamilyName = textFamily, Bold = textBold, Italic = textItalic, Align = textAlign, Look = textLook,
    };

    /// <summary>
    /// With no target a fresh shape is built, so callers always have a style to read, even though
    /// nothing uses that shape afterwards.
    /// </summary>
    private TextShape StyleSource => TextTarget ?? NewTextShape();
    #endregion
}
