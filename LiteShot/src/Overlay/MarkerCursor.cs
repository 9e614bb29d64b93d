/*
 * Draws a highlighter pen in a 32-unit design grid scaled to the requested size, with the nib at a
 * fixed tip point. It turns that bitmap into a Windows cursor whose hotspot is the scaled tip.
 * Results are cached per colour and pixel size, so repeated requests return the same Cursor.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace LiteShot.Overlay;

/// <summary>
/// 高亮笔光标：按颜色与缩放绘制马克笔图标，转成热点在笔尖的光标并缓存。
/// </summary>
internal static class MarkerCursor
{
    /// <summary>
    /// The tip is in 32-unit grid space. Render draws around it and For scales it to find the
    /// hotspot.
    /// </summary>
    private static readonly PointF Tip = new(3.5f, 28.5f);
    /// <summary>
    /// Entries are never removed, so each cursor lives as long as the process.
    /// </summary>
    private static readonly Dictionary<(int color, int size), Cursor> Made = [];
    private const int Grid = 32;

    public static Cursor For(Color color, float scale)
    {
        // A scale of 1.5 gives 48 pixels. Scales below 1 are clamped up to 32.
        var size = Math.Max(Grid, (int)MathF.Round(Grid * scale));
        var key = (color.ToArgb(), size);
        if (Made.TryGetValue(key, out var cursor)) return cursor;
        using var picture = Render(color, size);
        // At size 48 the tip maps to (5.25, 42.75), which rounds to hotspot (5, 43).
        // Without the Windows icon calls (or when GetHicon fails) the cross stands in, cached too.
        try { cursor = FromBitmap(picture, Point.Round(new PointF(Tip.X * size / Grid, Tip.Y * size / Grid))); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException
                                      or System.Runtime.InteropServices.ExternalException)
        { cursor = Cursors.Cross; }
        Made[key] = cursor;
        return cursor;
    }

    /// <summary>彩色笔尖 + 白色笔身 + 彩色色带，深色描边</summary>
    public static Bitmap Render(Color color, int size)
    {
        var picture = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(picture);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        var scale = size / (float)Grid;
        // The grid is scaled first, then the origin moves to the tip and the drawing is rotated.
        // Shapes are therefore drawn with the nib at (0, 0) and the barrel extending along +x.
        g.ScaleTransform(scale, scale);
        g.TranslateTransform(Tip.X, Tip.Y);
        g.RotateTransform(-45f);   // 笔身朝右上方斜 45°

        var fill = Color.FromArgb(255, color);
        using var outline = new Pen(Color.FromArgb(235, 24, 26, 32), 1.3f) { LineJoin = LineJoin.Round };
        using var paper = new SolidBrush(Color.White);
        using var ink = new SolidBrush(fill);

        // 笔尖：梯形
        using var nib = new GraphicsPath();
        nib.AddPolygon([new PointF(0, -1.5f), new PointF(6, -3.3f), new PointF(6, 3.3f), new PointF(0, 1.5f)]);

        // 笔身：白色圆角筒，笔尖与笔身之间一段白色接口
        using var barrel = Ui.RoundRect(new RectangleF(9, -5.0f, 21f, 10), 2.6f);
        using var notch = new GraphicsPath();
        notch.AddRectangle(new RectangleF(5.6f, -4.1f, 3.8f, 8.2f));

        g.FillPath(paper, barrel);
        g.FillRectangle(ink, 22, -5, 3.2f, 10);          // 笔身上的彩色色带
        g.DrawPath(outline, barrel);
        g.FillPath(paper, notch);
        g.DrawPath(outline, notch);
        g.FillPath(ink, nib);
        g.DrawPath(outline, nib);
        return picture;
    }

    /// <summary>由位图生成图标并改写热点得到光标；失败时退回十字光标</summary>
    private static Cursor FromBitmap(Bitmap picture, Point hotspot)
    {
        // The icon handle is always destroyed in the outer finally. The mask and colour bitmaps
        // from GetIconInfo belong to this method and are deleted in the inner finally.
        var handle = picture.GetHicon();
        try
        {
            if (!Native.GetIconInfo(handle, out var info)) return Cursors.Cross;
            try
            {
                // Clearing fIcon turns the icon data into a cursor, which is what lets the hotspot
                // be applied.
                info.fIcon = false; info.xHotspot = hotspot.X; info.yHotspot = hotspot.Y;
                var cursor = Native.CreateIconIndirect(ref info);
                return cursor == IntPtr.Zero ? Cursors.Cross : new Cursor(cursor);
            }
            finally { Native.DeleteObject(info.hbmMask); Native.DeleteObject(info.hbmColor); }
        }
        finally { Native.DestroyIcon(handle); }
    }
}
