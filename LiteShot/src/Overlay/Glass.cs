/*
 * GlassMaterial turns a captured screenshot into two blurred, downscaled copies, one at full
 * brightness and one dimmed, and paints rounded glass panels by stretching the matching blurred
 * region behind each panel before layering a tint, a sheen, a rim and an outline. ToneAt samples
 * cached byte copies of the same blurs to decide whether a panel reads as light or dark, and
 * GlassTone turns that flag into ink colors. The constructor fills every bitmap and byte array
 * that ToneAt and Draw read. High Contrast replaces the glass with solid system colors, and with
 * transparency off the backdrop is skipped and the tint turns nearly opaque.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace LiteShot.Overlay;

/// <summary>
/// Light means the backdrop reads light, so the ink is dark; High Contrast overrides every color
/// with a system color.
/// </summary>
internal readonly record struct GlassTone(bool Light)
{
    public Color Glyph => SystemTheme.HighContrast
        ? SystemColors.WindowText
        : (Light ? Color.FromArgb(28, 28, 30) : Color.White);

    /// <summary>
    /// Alpha 150 of 255 is about 59% of the glyph color, and the Disabled value of 85 is about a
    /// third.
    /// </summary>
    public Color Secondary => SystemTheme.HighContrast ? SystemColors.GrayText : Ui.WithAlpha(Glyph, 150);

    public Color Disabled => SystemTheme.HighContrast ? SystemColors.GrayText : Ui.WithAlpha(Glyph, 85);

    public Color Hover => SystemTheme.HighContrast
        ? SystemColors.Highlight
        : (Light ? Color.FromArgb(26, 0, 0, 0) : Color.FromArgb(40, 255, 255, 255));
}

// Everything is sampled on the one frozen backdrop, so it costs no screen capture.
internal sealed class GlassMaterial : IDisposable
{
    // The material reads color at /8 — blur discards all high frequency.
    private const int Down = 8;
    private readonly Bitmap blurBright;   // lit regions
    private readonly Bitmap blurDim;      // dimmed regions
    /// <summary>
    /// Tightly packed BGRA copies of the blurs with no stride padding, so the pixel (x, y) starts
    /// at (y * sw + x) * 4.
    /// </summary>
    private readonly byte[] brightPx, dimPx;
    private readonly int sw, sh;
    private readonly ImageAttributes clampEdges = new();

    public GlassMaterial(Bitmap shot, float dimBrightness)
    {
        clampEdges.SetWrapMode(WrapMode.TileFlipXY);
        // The floor of 1 keeps a capture under 8 pixels from giving a zero-size bitmap; 1920x1080
        // gives 240x135.
        sw = Math.Max(1, shot.Width / Down); sh = Math.Max(1, shot.Height / Down);
        blurBright = Build(shot, 1f);
        blurDim = Build(shot, dimBrightness);
        brightPx = Pixels(blurBright);
        dimPx = Pixels(blurDim);
    }

    private Bitmap Build(Bitmap shot, float brightness)
    {
        var bmp = new Bitmap(sw, sh, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(bmp))
        using (var attr = new ImageAttributes())
        {
            attr.SetColorMatrix(Vibrancy(1.5f, brightness));
            attr.SetWrapMode(WrapMode.TileFlipXY);
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(shot, new Rectangle(0, 0, sw, sh), 0, 0, shot.Width, shot.Height,
                GraphicsUnit.Pixel, attr);
        }
        // Two passes of a 5-wide window span 9 blur pixels, roughly 72 screen pixels at the /8
        // scale.
        BoxBlur(bmp, 2);
        BoxBlur(bmp, 2);
        return bmp;
    }

    // Backdrop pre-processing, applied once per build: lift chroma and, for the dim
    // build, scale the brightness down.
    private static ColorMatrix Vibrancy(float saturation, float k)
    {
        // Saturation matrix with Rec. 709 luma weights: at 1.5, t is -0.5 and each output column
        // sums to saturation + t = 1, so a gray input stays gray and is only scaled by k.
        float t = 1 - saturation;
        float r = t * 0.2126f, gg = t * 0.7152f, b = t * 0.0722f;
        return new ColorMatrix(new float[][]
        {
            new[] { (r + saturation) * k, r * k, r * k, 0, 0 },
            new[] { gg * k, (gg + saturation) * k, gg * k, 0, 0 },
            new[] { b * k, b * k, (b + saturation) * k, 0, 0 },
            new float[] { 0, 0, 0, 1, 0 },
            new float[] { 0, 0, 0, 0, 1 },
        });
    }

    private static byte[] Pixels(Bitmap bmp)
    {
        var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
            ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        try
        {
            // Rows are copied one by one because Stride can exceed Width * 4.
            var bytes = new byte[bmp.Width * bmp.Height * 4];
            for (int y = 0; y < bmp.Height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, bytes, y * bmp.Width * 4,
                    bmp.Width * 4);
            return bytes;
        }
        finally { bmp.UnlockBits(data); }
    }

    // A sliding-window box blur with clamped edges, along both axes. Two passes
    // approximate a gaussian.
    private static unsafe void BoxBlur(Bitmap bmp, int radius)
    {
        var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
            ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);
        try
        {
            int w = bmp.Width, h = bmp.Height, stride = data.Stride;
            byte* basePtr = (byte*)data.Scan0;
            // One scratch buffer sized for the longer axis serves both the row and the column
            // passes.
            var line = new byte[Math.Max(w, h) * 4];
            // The horizontal pass steps 4 bytes per pixel, and the vertical pass steps a whole
            // stride.
            for (int y = 0; y < h; y++)
                BlurLine(basePtr + y * stride, 4, w, radius, line);
            for (int x = 0; x < w; x++)
                BlurLine(basePtr + x * 4, stride, h, radius, line);
        }
        finally { bmp.UnlockBits(data); }
    }

    private static unsafe void BlurLine(byte* start, int step, int count, int r, byte[] line)
    {
        // The line is copied out first because the loop below overwrites pixels that the window
        // still needs to read.
        for (int i = 0; i < count; i++)
        {
            byte* p = start + i * step;
            line[i * 4] = p[0]; line[i * 4 + 1] = p[1];
            line[i * 4 + 2] = p[2]; line[i * 4 + 3] = p[3];
        }
        int norm = r * 2 + 1;
        for (int c = 0; c < 4; c++)
        {
            // Seeds the window for i = 0 with clamped indices; with r = 2 that is pixel 0 three
            // times plus pixels 1 and 2.
            int acc = 0;
            for (int i = -r; i <= r; i++)
                acc += line[Math.Clamp(i, 0, count - 1) * 4 + c];
            for (int i = 0; i < count; i++)
            {
                start[i * step + c] = (byte)(acc / norm);
                // Slides the window by adding the clamped entering pixel i + r + 1 and dropping
                // the leaving pixel i - r, so each pixel costs O(1).
                acc += line[Math.Min(i + r + 1, count - 1) * 4 + c]
                    - line[Math.Max(i - r, 0) * 4 + c];
            }
        }
    }

    // Tone of a backdrop region, for choosing ink.
    public GlassTone ToneAt(RectangleF r, Rectangle lit)
    {
        // With High Contrast the tone follows the theme instead of the backdrop.
        if (SystemTheme.HighContrast) return new GlassTone(!SystemTheme.Dark);
        // With transparency off the tint is near-opaque, so the backdrop no longer matters and the
        // app theme decides.
        if (!SystemTheme.TransparencyEnabled) return new GlassTone(SystemTheme.AppsUseLightTheme);
        double sum = 0; int n = 0;
        for (int yi = 0; yi < 4; yi++)
            for (int xi = 0; xi < 8; xi++)
            {
                // Centers of an 8x4 grid, giving 32 samples across the region.
                float x = r.X + (xi + 0.5f) * r.Width / 8, y = r.Y + (yi + 0.5f) * r.Height / 4;
                // A sample inside the lit rectangle reads the bright blur, and any other sample
                // reads the dim one.
                var src = lit.Contains((int)x, (int)y) ? brightPx : dimPx;
                int cx = Math.Clamp((int)(x / Down), 0, sw - 1), cy = Math.Clamp((int)(y / Down), 0, sh - 1);
                int o = (cy * sw + cx) * 4;
                // The bytes are ordered B, G, R, so the luma weights appear reversed; a mean above
                // 0.6 makes the tone Light.
                sum += (0.0722 * src[o] + 0.7152 * src[o + 1] + 0.2126 * src[o + 2]) / 255;
                n++;
            }
        return new GlassTone(sum / n > 0.6);
    }

    public void Draw(Graphics g, RectangleF r, float radius, Rectangle lit,
        GlassTone tone, float s, bool shadow = true)
    {
        // Regions smaller than a pixel draw nothing.
        if (r.Width < 1 || r.Height < 1) return;
        using var path = Ui.RoundRect(r, radius);

        // High Contrast: solid, no see-through.
        if (SystemTheme.HighContrast)
        {
            using var fill = new SolidBrush(SystemColors.Window);
            using var pen = new Pen(SystemColors.WindowText, Math.Max(1, 2 * s));
            g.FillPath(fill, path);
            g.DrawPath(pen, path);
            return;
        }

        if (shadow) DrawShadow(g, r, radius, s);

        // The saved state drops the path clip again before the rim and the outline, so the outline
        // pen can reach outside the fill.
        var state = g.Save();
        g.SetClip(path, CombineMode.Intersect);

        if (SystemTheme.TransparencyEnabled)
        {
            // The dim build everywhere, the bright one where the lit region shows through.
            Backdrop(g, blurDim, r);
            // Ceiling rounds the float rectangle outward, so a panel only partly over the lit area
            // still gets its bright part.
            if (lit.IntersectsWith(Rectangle.Ceiling(r)))
            {
                // The nested save undoes only the lit clip, and the path clip stays in place for
                // the tint and the sheen.
                var s2 = g.Save();
                g.SetClip(lit, CombineMode.Intersect);
                Backdrop(g, blurBright, r);
                g.Restore(s2);
            }
        }

        // Tint — light enough that the backdrop still bleeds through. The solid variant
        // is the fallback when transparency is off.
        using (var tint = new SolidBrush(Tint(tone)))
            g.FillRectangle(tint, r);

        // The one light, top-down.
        using (var sheen = new LinearGradientBrush(RectangleF.Inflate(r, 0, 1),
            Color.White, Color.White, LinearGradientMode.Vertical))
        {
            // White at alpha 70 (light) or 34 (dark) fades out by 55% of the height, and the lower
            // part gets no sheen.
            sheen.InterpolationColors = new ColorBlend
            {
                Colors = [Color.FromArgb(tone.Light ? 70 : 34, 255, 255, 255),
                          Color.FromArgb(0, 255, 255, 255), Color.FromArgb(0, 255, 255, 255)],
                Positions = [0f, .55f, 1f]
            };
            g.FillRectangle(sheen, r);
        }

        g.Restore(state);

        // A dark tone gets a weaker rim, at 85% strength.
        DrawRim(g, r, radius, s, tone.Light ? 1f : .85f);

        using var line = new Pen(Color.FromArgb(tone.Light ? 36 : 80, 0, 0, 0), 1);
        g.DrawPath(line, path);
    }

    // White rim light that follows the silhouette, strongest at the top-left corner.
    // s scales it with the zoom.
    public static void DrawRim(Graphics g, RectangleF r, float radius, float s, float strength = 1f)
    {
        // The outline is inset so the whole stroke lives on the shape's own fill.
        float inset = .8f * s;
        var edge = RectangleF.Inflate(r, -inset, -inset);
        // An inset that leaves nothing wider than a pixel skips the rim.
        if (edge.Width <= 1 || edge.Height <= 1) return;
        using var p = Ui.RoundRect(edge, Math.Max(0, radius - inset));

        // At 55 degrees the brightest stop falls at the top-left; the alpha drops from 210 to 18
        // by 66% and rises again to 120 at the far corner.
        using var rim = new LinearGradientBrush(RectangleF.Inflate(r, 1, 1),
            Color.White, Color.White, 55f);
        rim.InterpolationColors = new ColorBlend
        {
            Colors =
            [
                Color.FromArgb((int)(210 * strength), 255, 255, 255),
                Color.FromArgb((int)(45 * strength), 255, 255, 255),
                Color.FromArgb((int)(18 * strength), 255, 255, 255),
                Color.FromArgb((int)(120 * strength), 255, 255, 255)
            ],
            Positions = [0f, .38f, .66f, 1f]
        };
        using var pen = new Pen(rim, Math.Max(1, 1.15f * s));
        g.DrawPath(pen, p);
    }

    // The backdrop under a surface: the material's region, inset by 8% of the smaller
    // side and stretched over the whole surface — a slight magnification.
    private void Backdrop(Graphics g, Bitmap src, RectangleF r)
    {
        // For a 200x100 surface, dab is 8, so the source is 23x10.5 blur pixels stretched over the
        // full 200x100, which enlarges it slightly.
        float dab = Math.Min(r.Width, r.Height) * .08f;
        var dest = new RectangleF((r.X + dab) / Down, (r.Y + dab) / Down,
            Math.Max(.5f, (r.Width - 2 * dab) / Down), Math.Max(.5f, (r.Height - 2 * dab) / Down));
        // DrawImage reads the three points as the upper-left, upper-right and lower-left corners
        // of the destination.
        var parallelogram = new PointF[]
        {
            new(r.Left, r.Top), new(r.Right, r.Top), new(r.Left, r.Bottom)
        };
        var state = g.Save();
        g.InterpolationMode = InterpolationMode.HighQualityBilinear;
        // Half-pixel centers, so the backdrop lands on the same pixels as the content
        // it is behind.
        g.PixelOffsetMode = PixelOffsetMode.Half;
        // The TileFlipXY wrap makes filtering at the bitmap's edge sample mirrored pixels rather
        // than the area outside it.
        g.DrawImage(src, parallelogram, dest, GraphicsUnit.Pixel, clampEdges);
        g.Restore(state);
    }

    /// <summary>
    /// The solid variants at alpha 244 stand in for the blur when transparency is off.
    /// </summary>
    private static Color Tint(GlassTone tone)
    {
        // Solid variants when transparency is off.
        if (!SystemTheme.TransparencyEnabled)
            return tone.Light ? Color.FromArgb(244, 246, 246, 248) : Color.FromArgb(244, 38, 38, 42);
        // Light enough that the backdrop blur shows through it.
        return tone.Light ? Color.FromArgb(118, 255, 255, 255) : Color.FromArgb(70, 22, 22, 26);
    }

    public static void DrawShadow(Graphics g, RectangleF r, float radius, float s)
    {
        using var shade = new SolidBrush(Color.FromArgb(10, 0, 0, 0));
        // The layers are drawn largest first with alpha 10 each, so the shadow darkens toward the
        // panel as more layers overlap; at s = 1 the outermost extends 8.5 px and every layer sits
        // 3 px lower.
        for (int i = 5; i >= 1; i--)
        {
            float grow = i * 1.7f * s;
            using var p = Ui.RoundRect(new RectangleF(r.X - grow, r.Y - grow + 3f * s,
                r.Width + 2 * grow, r.Height + 2 * grow), radius + grow);
            g.FillPath(shade, p);
        }
    }

    /// <summary>
    /// Releases both blurred bitmaps and the shared ImageAttributes; the byte arrays are managed
    /// and need no release.
    /// </summary>
    public void Dispose()
    {
        blurBright.Dispose(); blurDim.Dispose(); clampEdges.Dispose();
    }
}
