using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace LiteShot;

/// <summary>
/// Grabs screen pixels, optionally with the mouse cursor, and lists the visible windows the
/// overlay offers for hover-to-select.
/// </summary>
internal static class ScreenCapture
{
    /// <summary>
    /// The rectangle of the screen (screen coordinates, physical pixels; the origin may be
    /// negative) as a 32-bit, 96-dpi bitmap. Failures throw; callers report "Screenshot failed".
    /// </summary>
    public static Bitmap Capture(Rectangle bounds, bool includeCursor)
    {
        var bmp = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
        try
        {
            bmp.SetResolution(96, 96);
            using var g = Graphics.FromImage(bmp);
            // SourceCopy alone: combined values such as SourceCopy | CaptureBlt fail the argument
            // check.
            g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size, CopyPixelOperation.SourceCopy);
            if (includeCursor) DrawCursor(g, bounds.Location);
            return bmp;
        }
        catch
        {
            bmp.Dispose();
            throw;
        }
    }

    /// <summary>Draws the visible cursor at its place; any failure leaves it out.</summary>
    static void DrawCursor(Graphics g, Point origin)
    {
        if (!Native.IsWindows) return;
        try
        {
            var info = new Native.CURSORINFO { cbSize = Marshal.SizeOf<Native.CURSORINFO>() };
            if (!Native.GetCursorInfo(ref info) || (info.flags & Native.CURSOR_SHOWING) == 0) return;
            // The hotspot is the cursor's active point, where ptScreenPos lies; the image starts
            // that far up and to the left.
            int hotX = 0, hotY = 0;
            if (Native.GetIconInfo(info.hCursor, out var icon))
            {
                hotX = icon.xHotspot;
                hotY = icon.yHotspot;
                if (icon.hbmMask != IntPtr.Zero) Native.DeleteObject(icon.hbmMask);
                if (icon.hbmColor != IntPtr.Zero) Native.DeleteObject(icon.hbmColor);
            }
            IntPtr hdc = g.GetHdc();
            try
            {
                Native.DrawIconEx(hdc, info.ptScreenPos.x - hotX - origin.X, info.ptScreenPos.y - hotY - origin.Y,
                                  info.hCursor, 0, 0, 0, IntPtr.Zero, Native.DI_NORMAL);
            }
            finally { g.ReleaseHdc(hdc); }
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Visible top-level windows, topmost first, clipped to the virtual screen: minimised,
    /// cloaked, empty, tool and own windows are skipped. Without the Win32 calls the list is
    /// empty (no window snapping).
    /// </summary>
    public static List<Rectangle> GetWindowRects()
    {
        var rects = new List<Rectangle>();
        if (!Native.IsWindows) return rects;
        try
        {
            var screen = SystemInformation.VirtualScreen;
            uint self = (uint)Process.GetCurrentProcess().Id;
            Native.EnumWindows((hwnd, _) =>
            {
                if (!Native.IsWindowVisible(hwnd) || Native.IsIconic(hwnd)) return true;
                if ((Native.GetWindowLong(hwnd, Native.GWL_EXSTYLE) & Native.WS_EX_TOOLWINDOW) != 0) return true;
                Native.GetWindowThreadProcessId(hwnd, out uint pid);
                if (pid == self) return true;
                if (Native.DwmGetWindowAttribute(hwnd, Native.DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0) return true;
                // The extended frame leaves out the invisible resize borders GetWindowRect includes.
                if (Native.DwmGetWindowAttribute(hwnd, Native.DWMWA_EXTENDED_FRAME_BOUNDS, out Native.RECT r, Marshal.SizeOf<Native.RECT>()) != 0
                    && !Native.GetWindowRect(hwnd, out r)) return true;
                var rect = Rectangle.Intersect(Rectangle.FromLTRB(r.left, r.top, r.right, r.bottom), screen);
                if (rect.Width > 0 && rect.Height > 0) rects.Add(rect);
                return true;
            }, IntPtr.Zero);
        }
        catch
        {
            rects.Clear();
        }
        return rects;
    }
}
