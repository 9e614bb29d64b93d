using System.Drawing.Drawing2D;

namespace LiteShot.Overlay;

internal sealed class TextShape : Annotation
{
    public string Text = "";
    public string FamilyName = "Segoe UI Semibold";
    // GDI+ family objects own native memory — cached, not one per paint/hit-test.
    private string familyKey = "";
    private string fontKey = "";
    public System.Drawing.PointF Pos;         // top-left of the text box (screen space)
    public bool Bold;
    public bool Italic;
    public TextAlign Align;
    // Background pill: the Label look paints a pill in the text color, and the letters
    // take whichever of black/white contrasts with it.
    public TextLook Look;

    private System.Drawing.FontFamily family;
    private System.Drawing.Font font;
    private System.Drawing.FontFamily Family
    {
        get
        {
            if (family is null || familyKey != FamilyName)
            {
                family = FontRegistry.Resolve(FamilyName);
                familyKey = FamilyName;
            }
            return family;
        }
    }

    // When a styled face is missing, GDI+ falls back to the family's first face in its
    // own order, which may be a different typeface entirely. Resolve the face up front
    // instead, and measure with the face we actually draw.
    private System.Drawing.FontStyle RealStyle
    {
        get
        {
            System.Drawing.FontFamily f = Family;
            var want = (System.Drawing.FontStyle)((Bold ? 1 : 0) | (Italic ? 2 : 0));
            // Candidates run from the requested style through each of its single components to
            // every face the family may have, so Bold+Italic tries Bold, then Italic, before
            // Regular.
            var order = new[] { want, want & System.Drawing.FontStyle.Bold,
                                      want & System.Drawing.FontStyle.Italic,
                                      System.Drawing.FontStyle.Regular,
                                      System.Drawing.FontStyle.Bold,
                                      System.Drawing.FontStyle.Italic,
                                      System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic };
            foreach (var s in order)
                if (f.IsStyleAvailable(s)) return s;
            return System.Drawing.FontStyle.Regular;
        }
    }
    /// <summary>
    /// Bold or italic that was asked for but not found in the resolved face is simulated when
    /// drawing: a stroke for bold, a shear for italic.
    /// </summary>
    private bool FauxBold => Bold && (RealStyle & System.Drawing.FontStyle.Bold) == 0;
    private bool FauxItalic => Italic && (RealStyle & System.Drawing.FontStyle.Italic) == 0;

    public System.Drawing.Font Font
    {
        get
        {
            System.Drawing.FontStyle st = RealStyle;
            // The key uses RealStyle rather than Bold/Italic, so toggling a style the family lacks
            // does not rebuild the font.
            string key = $"{FamilyName}|{Size}|{(int)st}";
            if (font is null || key != fontKey)
            {
                // Overlay coordinates are physical pixels, so the size is in pixels.
                // The replaced font is this shape's own (a copy makes its own), so it is disposed.
                font?.Dispose();
                font = new System.Drawing.Font(Family, Math.Max(4f, Size), st, System.Drawing.GraphicsUnit.Pixel);
                fontKey = key;
            }
            return font;
        }
    }

    public override Annotation Clone()
    {
        var c = (TextShape)base.Clone();
        c.font = null;
        return c;
    }

    /// <summary>
    /// Splitting on '\n' alone means an empty Text still yields one empty line, so the box keeps
    /// one line of height. A "\r" would stay inside the line.
    /// </summary>
    public string[] Lines => Text.Split('\n');

    public float LineHeight => Font.GetHeight(measure);

    // One static GDI+ measurement surface, shared by all shapes.
    // All measuring serialises on this lock (cheap, single-threaded UI use).
    private static readonly System.Drawing.Bitmap measureBitmap = new(1, 1);
    private static readonly System.Drawing.Graphics measure = CreateMeasure();
    private static System.Drawing.Graphics CreateMeasure()
    {
        var g = System.Drawing.Graphics.FromImage(measureBitmap);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        return g;
    }

    private float Width(string s)
    {
        // MeasureString would return a nonzero width for empty text, but an empty prefix must
        // measure 0 so the caret can sit at a line start.
        if (s.Length == 0) return 0;
        lock (measure)
            return measure.MeasureString(s, Font, System.Drawing.PointF.Empty, Ui.Typographic).Width;
    }

    private float BoxWidth(string[] lines)
    {
        float w = 0;
        foreach (string l in lines) w = Math.Max(w, Width(l));
        // The width never drops below half the size, so an empty or blank text box still has a
        // clickable area.
        return Math.Max(Size * 0.5f, w);
    }

    private float LineX(string[] lines, int i, float box)
    {
        float w = Width(lines[i]), x = Pos.X;
        if (Align == TextAlign.Center) x += (box - w) / 2;
        else if (Align == TextAlign.Right) x += box - w;
        return x;
    }

    public System.Drawing.RectangleF TextRect
    {
        get
        {
            string[] lines = Lines;
            return new System.Drawing.RectangleF(Pos.X, Pos.Y, BoxWidth(lines), lines.Length * LineHeight);
        }
    }

    private System.Drawing.RectangleF LabelRect =>
        System.Drawing.RectangleF.Inflate(TextRect, Size * 0.32f, Size * 0.12f);

    // Bounds tracks the look — the rounded pill sits past the actual type.
    public override System.Drawing.RectangleF Bounds => Look switch
    {
        TextLook.Label => LabelRect,
        TextLook.Outline => System.Drawing.RectangleF.Inflate(TextRect, Size * 0.12f, Size * 0.12f),
        TextLook.Shadow => System.Drawing.RectangleF.Inflate(TextRect, Size * 0.1f, Size * 0.1f),
        _ => TextRect
    };

    private static System.Drawing.Color Contrast(System.Drawing.Color c) =>
        Ui.Luminance(c) > 0.6 ? System.Drawing.Color.FromArgb(28, 28, 30) : System.Drawing.Color.White;

    // One glyph outline for every style — fill and stroke work off the same geometry,
    // so they can never disagree about the text.
    private GraphicsPath BuildPath()
    {
        var path = new GraphicsPath();
        string[] lines = Lines;
        float lh = LineHeight, box = BoxWidth(lines);
        System.Drawing.FontFamily family = Family;
        int style = (int)RealStyle;
        for (int i = 0; i < lines.Length; i++)
        {
            if (lines[i].Length == 0) continue;
            var pt = new System.Drawing.PointF(LineX(lines, i, box), Pos.Y + i * lh);
            if (!FauxItalic)
            {
                // AddString takes the em size in world units, matching the pixel-unit Font used
                // for measuring.
                path.AddString(lines[i], family, style, Size, pt, Ui.Typographic);
                continue;
            }
            // The family has no italic face — synthesise a slant.
            using var one = new GraphicsPath();
            one.AddString(lines[i], family, style, Size, pt, Ui.Typographic);
            // The shear pivots on an estimated baseline at 78% of the line height, so the letters
            // lean right while the baseline stays in place.
            float baseline = pt.Y + lh * .78f;
            // x' = x - 0.2*y + 0.2*baseline shifts points above the baseline rightward, roughly an
            // 11-degree slant.
            using var slant = new System.Drawing.Drawing2D.Matrix(1, 0, -.2f, 1, .2f * baseline, 0);
            one.Transform(slant);
            path.AddPath(one, connect: false);
        }
        return path;
    }

    public override void Draw(System.Drawing.Graphics g, System.Drawing.Bitmap source)
    {
        if (Text.Length == 0) return;
        var prev = g.Save();
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var path = BuildPath();
        System.Drawing.Color ink = Color;
        if (Look == TextLook.Label)
        {
            using (var pill = Ui.RoundRect(LabelRect, Size * 0.30f))
            using (var p = new System.Drawing.SolidBrush(Color))
                g.FillPath(p, pill);
            ink = Contrast(Color);
        }
        else if (Look == TextLook.Outline)
        {
            // The outline is stroked before the fill, so the fill covers the inner half of the
            // stroke and only a border outside the glyphs shows.
            using var o = new System.Drawing.Pen(Contrast(Color), Math.Max(2f, Size * 0.16f))
            { LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
            g.DrawPath(o, path);
        }
        else if (Look == TextLook.Shadow)
        {
            // The shadow is a clone offset by (0.05, 0.07) times the size and filled before the
            // text, so it only shows beneath and to the lower right.
            using var shade = (System.Drawing.Drawing2D.GraphicsPath)path.Clone();
            using (var m = new System.Drawing.Drawing2D.Matrix())
            {
                m.Translate(Size * 0.05f, Size * 0.07f);
                shade.Transform(m);
            }
            using var p = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(140, 0, 0, 0));
            g.FillPath(p, shade);
        }
        using (var p = new System.Drawing.SolidBrush(ink))
            g.FillPath(p, path);
        if (FauxBold)
        {
            using var b = new System.Drawing.Pen(ink, Math.Max(0.8f, Size * 0.045f))
            { LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
            g.DrawPath(b, path);
        }
        g.Restore(prev);
    }

    public override bool Hit(System.Drawing.PointF p, float tol) =>
        System.Drawing.RectangleF.Inflate(Bounds, tol, tol).Contains(p);

    public override void Move(float dx, float dy) =>
        Pos = new System.Drawing.PointF(Pos.X + dx, Pos.Y + dy);

    // Caret placement works off the rendered layout (lines + per-line x offset), so
    // a caret can sit at a line *start* — an index alone can't be both at the end of
    // one line and the beginning of the next.
    public System.Drawing.PointF CaretPoint(int index)
    {
        string[] lines = Lines;
        int li = 0, lineStart = 0;
        // The walk stops at index or at the end of Text, so an index past the end puts the caret
        // after the last character.
        for (int k = 0; k < index && k < Text.Length; k++)
            if (Text[k] == '\n') { li++; lineStart = k + 1; }
        float box = BoxWidth(lines);
        // The caret x is the line's aligned start plus the measured prefix, so centered and
        // right-aligned lines place it correctly.
        float x = LineX(lines, li, box) + Width(Text.Substring(lineStart, Math.Min(index, Text.Length) - lineStart));
        return new System.Drawing.PointF(x, Pos.Y + li * LineHeight);
    }

    public int IndexAt(System.Drawing.PointF p)
    {
        string[] lines = Lines;
        // Clicks above or below the text snap to the first or last line.
        int li = Math.Clamp((int)MathF.Floor((p.Y - Pos.Y) / LineHeight), 0, lines.Length - 1);
        int idx = 0;
        // The +1 counts the '\n' removed by Split, keeping idx a position in Text.
        for (int k = 0; k < li; k++) idx += lines[k].Length + 1;
        string line = lines[li];
        float box = BoxWidth(lines);
        float startX = LineX(lines, li, box);
        int best = 0;
        float bestD = float.MaxValue;
        // Every boundary from 0 to the line length is tried, so a click is placed at the nearest
        // gap between characters. Width is measured once per gap, which is quadratic in line
        // length.
        for (int c = 0; c <= line.Length; c++)
        {
            float d = Math.Abs(startX + Width(line.Substring(0, c)) - p.X);
            if (d < bestD) { bestD = d; best = c; }
        }
        return idx + best;
    }
}

internal sealed class ToolButton
{
    public System.Drawing.RectangleF Bounds;
    public required string Tip { get; init; }
    public string Shortcut { get; init; }
    public Icons.Glyph Glyph { get; init; }
    public float Width { get; init; } = 34f;
    public required Action OnClick { get; init; }
    public Func<bool> IsActive { get; init; }
    public Func<bool> IsEnabled { get; init; }
    public Action<Graphics, RectangleF, GlassTone> CustomPaint { get; init; }
    public bool PaintsFullButton { get; init; }

    public bool Enabled => IsEnabled?.Invoke() ?? true;
    public bool Active => IsActive?.Invoke() ?? false;
}

internal sealed class ToolGroup
{
    public System.Drawing.RectangleF Bounds;
    public GlassTone Tone;
    public readonly System.Collections.Generic.List<ToolButton> Buttons = new();
}
