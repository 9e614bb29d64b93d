/*
 * Builds two small, blurred, colour-boosted copies of a frozen screenshot, one at full brightness
 * and one dimmed, and uses them to paint frosted panels. The constructor makes both copies and
 * takes byte snapshots of them. ToneAt reads those snapshots to decide whether a panel sits over a
 * light or dark area. Draw then clips the blurred copies to a rounded panel, adds a tint, a sheen,
 * the rim from DrawRim and an outline. Both methods take screen coordinates and divide them by the
 * downsampling factor to reach the small copies. GlassTone turns that light or dark result into
 * foreground, hover and active colours.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace LiteShot.Overlay;

/// <summary>
/// 玻璃面板的色调：底下是否偏亮、是否处于亮彩模式，以及由此得出的前景、悬停与激活色。
/// </summary>
internal readonly record struct GlassTone(bool Light, bool Bright = false)
{
    public static readonly Color BrightPanel = Color.FromArgb(14, 14, 16);       // 亮彩模式面板底色
    public static readonly Color BrightOn = Color.FromArgb(255, 214, 10);        // 亮彩模式激活色（黄）
    /// <summary>
    /// Every colour here uses the same precedence: high contrast returns system colours, then
    /// bright mode returns its fixed palette, and only then does Light choose between the dark and
    /// light variants.
    /// </summary>
    public Color Glyph => SystemTheme.HighContrast ? SystemColors.WindowText : Bright ? Color.White : Light ? Color.FromArgb(28, 28, 30) : Color.White;
    public Color Secondary => SystemTheme.HighContrast ? SystemColors.GrayText : Bright ? Color.FromArgb(215, 215, 215) : Glyph.WithAlpha(150);
    public Color Disabled => SystemTheme.HighContrast ? SystemColors.GrayText : Bright ? Color.FromArgb(125, 125, 125) : Glyph.WithAlpha(85);
    public Color Hover => SystemTheme.HighContrast ? SystemColors.Highlight : Bright ? Color.FromArgb(80, 255, 255, 255) : Light ? Color.FromArgb(26, 0, 0, 0) : Color.FromArgb(40, 255, 255, 255);
    public Color On => SystemTheme.HighContrast ? SystemColors.Highlight : Bright ? BrightOn : SystemTheme.Accent;
    public Color OnGlyph => SystemTheme.HighContrast ? SystemColors.HighlightText : Bright ? Color.Black : Color.White;
}

/// <summary>
/// 冻结截图的缩小背景：取样 / 裁圆角面板 / 左上亮边的唯一共享体。
/// 缩小背景按 Down 倍下采样再模糊，像素索引用物理坐标除以 Down 求得。
/// </summary>
internal sealed class GlassMaterial : IDisposable
{
    /// <summary>
    /// All lookups divide screen coordinates by this, so a screen point at (800, 400) reads
    /// small-image pixel (100, 50).
    /// </summary>
    private const int Down = 8;

    private readonly Bitmap blurBright;   // 原亮度的模糊背景（提饱和，盒模糊 2 趟近似高斯）
    private readonly Bitmap blurDim;      // 暗化版
    /// <summary>
    /// These are tightly packed BGRA rows, so pixel (x, y) starts at byte (y * sw + x) * 4.
    /// </summary>
    private readonly byte[] brightPx;     // blurBright 的像素副本，ToneAt 取样用
    private readonly byte[] dimPx;
    /// <summary>
    /// sw and sh are the size of both blurred bitmaps and the clamp bounds for ToneAt's indices.
    /// </summary>
    private readonly int sw;
    private readonly int sh;
    /// <summary>
    /// Backdrop reuses this object, so the mirror wrap mode is set only once.
    /// </summary>
    private readonly ImageAttributes clampEdges = new();

    public GlassMaterial(Bitmap shot, float dimBrightness)
    {
        clampEdges.SetWrapMode(WrapMode.TileFlipXY);  // 取样越界处镜像平铺，而不是透明
        // A 1920×1080 shot gives 240×135. Math.Max keeps both sides at least 1 for shots narrower
        // or shorter than 8 pixels.
        sw = Math.Max(1, shot.Width / Down); sh = Math.Max(1, shot.Height / Down);
        blurBright = Build(shot, 1.0f);
        blurDim = Build(shot, dimBrightness);
        // The snapshots are taken once here, so ToneAt never locks either bitmap.
        brightPx = Pixels(blurBright); dimPx = Pixels(blurDim);
    }

    /// <summary>缩小 → 提饱和 / 调亮 → 盒模糊 2 趟（近似高斯）。</summary>
    private Bitmap Build(Bitmap shot, float brightness)
    {
        // The small bitmap uses premultiplied ARGB, the same format that BoxBlur and Pixels lock
        // it in.
        var small = new Bitmap(sw, sh, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(small))
        using (var ia = new ImageAttributes())
        {
            ia.SetWrapMode(WrapMode.TileFlipXY);
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(shot, new Rectangle(0, 0, sw, sh), 0, 0, shot.Width, shot.Height, GraphicsUnit.Pixel, ia);
        }
        // 1.5× 饱和，补偿盒模糊造成的去饱和
        Vibrancy(small, 1.5f, brightness);
        // Two passes of radius 2 turn the 5-wide box into a 9-wide triangular kernel, which is
        // smoother than one wide box.
        BoxBlur(small, 2); BoxBlur(small, 2);
        return small;
    }

    /// <summary>饱和度 saturation 与亮度系数 k 合成的颜色矩阵（按 Rec.709 亮度权重），逐像素作用并截断到 0..255。</summary>
    /// <remarks>
    /// Applied here rather than as an ImageAttributes ColorMatrix: libgdiplus wraps results below 0
    /// instead of clamping them, which turns warm colours purple. The pixels are opaque, so their
    /// premultiplied values are the plain ones.
    /// </remarks>
    private static unsafe void Vibrancy(Bitmap bmp, float saturation, float k)
    {
        // With these weights a grey input (R = G = B = v) comes out as v·(a+b+c+saturation)·k =
        // v·k, so greys only change brightness while colours are pushed apart. With saturation 1,
        // a, b and c are zero and the matrix just scales by k.
        const float r = 0.2126f, g = 0.7152f, bw = 0.0722f;
        var a = (1 - saturation) * r; var b = (1 - saturation) * g; var c = (1 - saturation) * bw;
        var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
            ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);
        try
        {
            for (var y = 0; y < bmp.Height; y++)
            {
                var p = (byte*)data.Scan0 + (y * data.Stride);
                for (var x = 0; x < bmp.Width; x++, p += 4)
                {
                    // Bytes are B, G, R, A.
                    float bl = p[0], gr = p[1], rd = p[2];
                    p[2] = (byte)Math.Clamp(((a + saturation) * rd + b * gr + c * bl) * k, 0, 255);
                    p[1] = (byte)Math.Clamp((a * rd + (b + saturation) * gr + c * bl) * k, 0, 255);
                    p[0] = (byte)Math.Clamp((a * rd + b * gr + (c + saturation) * bl) * k, 0, 255);
                }
            }
        }
        finally { bmp.UnlockBits(data); }
    }

    private static byte[] Pixels(Bitmap bmp)
    {
        var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
            ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        try
        {
            // Rows are copied one by one, so any stride padding is dropped and the index formula
            // used by ToneAt holds.
            var buf = new byte[bmp.Width * bmp.Height * 4];
            for (var y = 0; y < bmp.Height; y++)
                Marshal.Copy(data.Scan0 + (y * data.Stride), buf, y * bmp.Width * 4, bmp.Width * 4);
            return buf;
        }
        finally { bmp.UnlockBits(data); }
    }

    /// <summary>每趟：行滑窗横向，再列滑窗纵向。</summary>
    private static unsafe void BoxBlur(Bitmap bmp, int radius)
    {
        var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
            ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);
        try
        {
            var w = bmp.Width; var h = bmp.Height; var stride = data.Stride;
            var scan = (byte*)data.Scan0;
            // One buffer sized for the longer side serves every row and column pass.
            var line = new byte[Math.Max(w, h) * 4];
            for (var y = 0; y < h; y++) BlurLine(scan + (y * stride), 4, w, radius, line);
            // Columns start x*4 bytes into the first row and step by the stride, so the same
            // routine blurs vertically.
            for (var x = 0; x < w; x++) BlurLine(scan + (x * 4), stride, h, radius, line);
        }
        finally { bmp.UnlockBits(data); }
    }

    private static unsafe void BlurLine(byte* start, int step, int count, int r, byte[] line)
    {
        for (var i = 0; i < count; i++)
        {
            var p = start + (i * step);
            // The line is copied first because results are written back in place. Reading straight
            // from the bitmap would mix already-blurred values into later sums.
            line[i * 4] = p[0]; line[(i * 4) + 1] = p[1]; line[(i * 4) + 2] = p[2]; line[(i * 4) + 3] = p[3];
        }

        var n = (r * 2) + 1;
        for (var k = 0; k < 4; k++)
        {
            var sum = 0;
            // Out-of-range indices clamp to the ends, so the edge pixel is repeated. With r = 2
            // the first sum is 3·p0 + p1 + p2.
            for (var i = -r; i <= r; i++) sum += line[Math.Clamp(i, 0, count - 1) * 4 + k];
            for (var i = 0; i < count; i++)
            {
                start[i * step + k] = (byte)(sum / n);
                // The window slides one step by adding the element entering on the right and
                // removing the one leaving on the left, both clamped. The integer division above
                // rounds down.
                sum += line[Math.Min(i + r + 1, count - 1) * 4 + k] - line[Math.Max(i - r, 0) * 4 + k];
            }
        }
    }

    /// <summary>面板底下的背景是否偏亮：在面板内 8×4 个点取样缩小背景的亮度；选框内取亮图，其余取暗图。</summary>
    public GlassTone ToneAt(RectangleF r, Rectangle lit)
    {
        // The checks run in this order, so high contrast overrides bright mode and bright mode
        // overrides the plain theme. Sampling happens only when transparency is on, which matches
        // when Draw paints the backdrop.
        if (SystemTheme.HighContrast) return new GlassTone(!SystemTheme.Dark);
        if (AppSettings.Current.BrightMode) return new GlassTone(false, Bright: true);
        if (!SystemTheme.TransparencyEnabled) return new GlassTone(SystemTheme.AppsUseLightTheme);

        double sum = 0; var count = 0;
        for (var yi = 0; yi < 4; yi++)
        {
            for (var xi = 0; xi < 8; xi++)
            {
                // The 32 points sit at cell centres: a 160×40 panel is sampled at x offsets 10, 30
                // … 150 and y offsets 5, 15, 25, 35.
                var x = r.X + ((xi + 0.5f) * r.Width / 8f);
                var y = r.Y + ((yi + 0.5f) * r.Height / 4f);
                // Points inside the selection read the bright copy, because that is what Draw
                // paints there.
                var src = lit.Contains((int)x, (int)y) ? brightPx : dimPx;
                var i = Math.Clamp((int)(x / Down), 0, sw - 1);
                var k = (Math.Clamp((int)(y / Down), 0, sh - 1) * sw + i) * 4;
                // Bytes are stored in B, G, R order, so blue gets the 0.0722 weight and red gets
                // 0.2126. The result is luminance from 0 to 1.
                sum += ((0.0722 * src[k]) + (0.7152 * src[k + 1]) + (0.2126 * src[k + 2])) / 255;
                count++;
            }
        }

        return new GlassTone(sum / count > 0.6); // 平均亮度超过 0.6 视为浅底
    }

    /// <summary>画一面玻璃：缩小背景裁到圆角矩形 → 罩色 → 左上亮边 → 整体描边</summary>
    /// <param name="shadow">是否先画投影</param>
    public void Draw(Graphics g, RectangleF r, float radius, Rectangle lit, GlassTone tone, float s, bool shadow = true)
    {
        // A panel under one pixel in either direction is not drawn at all, not even its shadow.
        if (r.Width < 1 || r.Height < 1) return;
        using var path = Ui.RoundRect(r, radius);

        if (SystemTheme.HighContrast)
        {
            // 高对比度：系统窗口色填充 + 文字色描边，不画玻璃
            using (var canvas = new SolidBrush(SystemColors.Window)) g.FillPath(canvas, path);
            using var frame = new Pen(SystemColors.WindowText, Math.Max(1, 2 * s));
            g.DrawPath(frame, path); return;
        }

        if (shadow) DrawShadow(g, r, radius, s);
        if (tone.Bright)
        {
            // 亮彩面板：近黑底 + 白描边，不取样背景
            using var black = new SolidBrush(GlassTone.BrightPanel); g.FillPath(black, path);
            using var white = new Pen(Color.White, Math.Max(1.5f, 2 * s)); g.DrawPath(white, path);
            return;
        }

        // The clip is saved and restored so that the rim and outline drawn after it are not cut
        // off by the panel path.
        var state = g.Save();
        g.SetClip(path, CombineMode.Intersect);
        if (SystemTheme.TransparencyEnabled)
        {
            Backdrop(g, blurDim, r);
            // 被选框照亮的部分改用亮图
            if (lit.IntersectsWith(Rectangle.Ceiling(r)))
            {
                // A nested save intersects the clip with both the panel and the selection, so only
                // the lit part is repainted bright. The selection is cut to the panel first: Mono's
                // libgdiplus refuses a clip mask as tall as a long page's selection.
                var save = g.Save(); g.SetClip(Rectangle.Intersect(lit, Rectangle.Ceiling(r)), CombineMode.Intersect); Backdrop(g, blurBright, r); g.Restore(save);
            }
        }

        using (var tint = new SolidBrush(Tint(tone))) g.FillRectangle(tint, r);
        // The gradient rectangle extends one pixel above and below the fill, so the fill lies
        // within the gradient's range. The sheen fades from white at the top to clear at 55 % of
        // the height.
        using (var sheen = new LinearGradientBrush(RectangleF.Inflate(r, 0, 1), Color.White, Color.White, LinearGradientMode.Vertical))
        {
            sheen.InterpolationColors = new ColorBlend
            {
                Colors = [Color.FromArgb(tone.Light ? 70 : 34, 255, 255, 255),
                          Color.FromArgb(0, 255, 255, 255), Color.FromArgb(0, 255, 255, 255)],
                Positions = [0f, 0.55f, 1f]
            };
            g.FillRectangle(sheen, r);
        }

        g.Restore(state);
        // Dark panels get a slightly weaker rim.
        DrawRim(g, r, radius, s, strength: tone.Light ? 1f : 0.85f);
        using var edge = new Pen(Color.FromArgb(tone.Light ? 36 : 80, 0, 0, 0), 1);
        g.DrawPath(edge, path);
    }

    /// <summary>亮边：向内缩一线的圆角描边，沿 55° 渐变，起端最亮</summary>
    public static void DrawRim(Graphics g, RectangleF r, float radius, float s, float strength = 1)
    {
        // The rim is drawn 0.8·s inside the panel, so it sits within the dark outline that Draw
        // strokes on the outer path. Panels that shrink to 1 pixel or less get no rim.
        var w = 0.8f * s;
        var inner = RectangleF.Inflate(r, -w, -w);
        if (inner.Width <= 1 || inner.Height <= 1) return;
        using var path = Ui.RoundRect(inner, Math.Max(0, radius - w));
        // At 55° the brightest stop falls toward the top-left corner, as the summary says.
        // strength scales every alpha, so 0.85 turns 210 into 178.
        using var mist = new LinearGradientBrush(
            RectangleF.Inflate(r, 1, 1), Color.White, Color.White, 55)
        {
            InterpolationColors = new ColorBlend
            {
                Colors = [Color.FromArgb((int)(210 * strength), 255, 255, 255),
                          Color.FromArgb((int)(45 * strength), 255, 255, 255),
                          Color.FromArgb((int)(18 * strength), 255, 255, 255),
                          Color.FromArgb((int)(120 * strength), 255, 255, 255)],
                Positions = [0f, 0.38f, 0.66f, 1f]
            }
        };
        using var pen = new Pen(mist, Math.Max(1, 1.15f * s));
        g.DrawPath(pen, path);
    }

    /// <summary>把缩小背景中对应屏幕 r 处的区域铺满整个面板</summary>
    private void Backdrop(Graphics g, Bitmap src, RectangleF r)
    {
        // For a 200×40 panel the inset is 3.2. The source region is then 24.2×4.2 small pixels,
        // which is stretched over the whole panel.
        var inset = Math.Min(r.Width, r.Height) * 0.08f; // 上下左右各缩 8% 取样
        var src8 = new RectangleF((r.X + inset) / Down, (r.Y + inset) / Down,
            Math.Max(0.5f, (r.Width - (2 * inset)) / Down), Math.Max(0.5f, (r.Height - (2 * inset)) / Down));
        // These three points are the top-left, top-right and bottom-left corners, so DrawImage
        // fills exactly r.
        var pts = new[] { new PointF(r.Left, r.Top), new PointF(r.Right, r.Top), new PointF(r.Left, r.Bottom) };
        var state = g.Save();
        g.InterpolationMode = InterpolationMode.HighQualityBilinear;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.DrawImage(src, pts, src8, GraphicsUnit.Pixel, clampEdges);
        g.Restore(state);
    }

    /// <summary>罩色：透明效果关闭时几乎不透明，否则半透明</summary>
    private static Color Tint(GlassTone tone)
    {
        // With transparency off no backdrop is painted, so the tint is nearly opaque (alpha 244)
        // and acts as the panel colour.
        if (!SystemTheme.TransparencyEnabled) return tone.Light ? Color.FromArgb(244, 246, 246, 248) : Color.FromArgb(244, 38, 38, 42);
        return tone.Light ? Color.FromArgb(118, 255, 255, 255) : Color.FromArgb(70, 22, 22, 26);
    }

    /// <summary>投影：5 层逐级外扩的淡黑圆角矩形叠加，略向下偏移</summary>
    public static void DrawShadow(Graphics g, RectangleF r, float radius, float s)
    {
        using var shadow = new SolidBrush(Color.FromArgb(10, 0, 0, 0));
        // Layers are drawn from the widest to the narrowest. Each adds alpha 10, so the area near
        // the panel builds up to five layers and the outer rings stay faint. All layers are
        // shifted down by 3·s.
        for (var i = 5; i >= 1; i--)
        {
            var e = i * 1.7f * s;
            using var path = Ui.RoundRect(
                new RectangleF(r.X - e, r.Y - e + (3 * s), r.Width + (2 * e), r.Height + (2 * e)), radius + e);
            g.FillPath(shadow, path);
        }
    }
    /// <summary>
    /// The pixel snapshots are managed arrays, so only the GDI+ objects are released here.
    /// </summary>
    public void Dispose() { blurBright.Dispose(); blurDim.Dispose(); clampEdges.Dispose(); }
}
