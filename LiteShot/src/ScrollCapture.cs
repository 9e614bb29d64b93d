using System.Runtime.InteropServices;

namespace LiteShot;

/// <summary>
/// Scrolls the page under an area one wheel step at a time and stitches what comes into view into
/// one tall image. Runs on the UI thread; the waits between frames keep it responsive. Where the
/// wheel can't be sent (no SendInput), frames scrolled by hand are still stitched, and a page that
/// stops changing ends the capture.
/// </summary>
internal static class ScrollCapture
{
    /// <summary>
    /// The stitched page, the whole screen as it was before scrolling (the page overlay copies its
    /// rows), and why the capture stopped early, if it did. The caller disposes both bitmaps.
    /// </summary>
    public sealed record Result(Bitmap Page, Bitmap Backdrop, string? Note);

    const int WheelNotches = 1;          // per step; -120 per notch scrolls down
    const int FrameInterval = 40;        // ms between frames while the page settles
    const int SettleTimeout = 400;       // ms a step may take to come to rest
    const int MaxFrames = 200;

    /// <param name="area">The area to scroll and capture, in screen coordinates.</param>
    public static async Task<Result> RunAsync(Rectangle area)
    {
        // The overlay that picked the area has just closed; where windows leave the screen only
        // once the message loop runs (X11 under Mono), reading it at once would catch the overlay.
        await Task.Delay(SettleTimeout);
        var backdrop = ScreenCapture.Capture(SystemInformation.VirtualScreen, false);
        var stitcher = new ScrollStitcher();
        Bitmap? prev = null;
        string? note = null;
        try
        {
            // The wheel goes to the window under the cursor.
            Cursor.Position = new Point(area.X + area.Width / 2, area.Y + area.Height / 2);
            prev = ScreenCapture.Capture(area, false);
            stitcher.Add(prev);

            int unchanged = 0, same = 0;
            for (int frames = 1; ; frames++)
            {
                if (EscapePressed()) { note = "Stopped with Esc"; break; }
                if (frames >= MaxFrames) { note = $"Stopped after {MaxFrames} frames"; break; }

                Wheel(-120 * WheelNotches);
                var frame = await Settle(area);

                // A frame equal to the last one twice running: the page has reached its end.
                if (ScrollStitcher.SamePixels(prev, frame))
                {
                    frame.Dispose();
                    if (++unchanged >= 2) break;
                    continue;
                }
                unchanged = 0;

                var step = stitcher.Add(frame, stitcher.LastShift);
                prev.Dispose();
                prev = frame;
                if (step == StitchStep.Added) { same = 0; continue; }
                if (step == StitchStep.Same) { if (++same >= 2) break; continue; }
                if (step == StitchStep.Lost) note = "Stopped: the page moved too far to match";
                else note = $"Stopped at {stitcher.MaxHeight:N0} px";
                break;
            }
            return new Result(stitcher.Compose(), backdrop, note);
        }
        catch
        {
            backdrop.Dispose();
            throw;
        }
        finally
        {
            prev?.Dispose();
        }
    }

    /// <summary>
    /// Captures every ~40 ms until two frames in a row match (the scroll has come to rest) or
    /// ~400 ms pass, and returns the last one.
    /// </summary>
    static async Task<Bitmap> Settle(Rectangle area)
    {
        var frame = ScreenCapture.Capture(area, false);
        for (int waited = 0; waited < SettleTimeout; waited += FrameInterval)
        {
            await Task.Delay(FrameInterval);
            var next = ScreenCapture.Capture(area, false);
            bool still = ScrollStitcher.SamePixels(frame, next);
            frame.Dispose();
            frame = next;
            if (still) break;
        }
        return frame;
    }

    /// <summary>Turns the mouse wheel; nothing happens where SendInput is missing.</summary>
    static void Wheel(int delta)
    {
        if (!Native.IsWindows) return;
        try
        {
            var input = new Native.INPUT
            {
                type = Native.INPUT_MOUSE,
                mi = new Native.MOUSEINPUT { mouseData = delta, dwFlags = Native.MOUSEEVENTF_WHEEL },
            };
            Native.SendInput(1, [input], Marshal.SizeOf<Native.INPUT>());
        }
        catch { /* ignore */ }
    }

    /// <summary>Esc held down; false where GetAsyncKeyState is missing.</summary>
    static bool EscapePressed()
    {
        if (!Native.IsWindows) return false;
        try { return (Native.GetAsyncKeyState(0x1B) & 0x8000) != 0; }
        catch { return false; }
    }
}
