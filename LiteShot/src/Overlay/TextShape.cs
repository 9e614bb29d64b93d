/*
 * Represents a text annotation as a multi-line block whose top-left corner is Pos, and turns it
 * into a GraphicsPath that Draw fills in one of four looks. The font family, resolved style and
 * Font object are cached and rebuilt when the family name, size or resolved style changes. All
 * measuring goes through one shared static Graphics, so layout, painting, caret placement and
 * hit-testing agree on widths. CaretPoint and IndexAt convert between a character index into Text
 * and a point, line by line, using the same per-line alignment offsets as BuildPath.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace LiteShot.Overlay;

internal sealed class TextShape : Annotation
{
    public string Text = "";
    public PointF Pos;
    public string FamilyName = "Segoe UI Semibold";
    public bool Bold;
    public bool Italic;
    public TextAlign Align = TextAlign.Left;
    public TextLook Look = TextLook.Plain;

    /// <summary>A throwaway graphics context that knows text shapes by any metric
    /// (DPI, antialiasing) — one place measurement is allowed to live.</summary>
    private static readonly Bitmap measureBitmap = new(1, 1);
    /// <summary>
    /// Static and shared by every text shape; Width serializes its measurements by locking on it.
    /// </summary>
    private static readonly Graphics measure = CreateMeasure();

    private static Graphics CreateMeasure()
    {
        var g = Graphics.FromImage(measureBitmap);
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        return g;
    }

    private FontFamily? family;
    private string familyKey = "";

    /// <summary>Resolved via `FontRegistry`, not `new FontFamily(name)`: the .NET
    /// constructor throws for a typeface Windows does not have installed.</summary>
    private FontFamily Family
    {
        get
        {
            // Re-resolved only when FamilyName differs from the name used for the last lookup, so
            // a changed name takes effect on the next access.
            if (family == null || familyKey != FamilyName)
            {
                family = FontRegistry.Resolve(FamilyName);
                familyKey = FamilyName;
            }
            return family;
        }
    }

    /// <summary>Bold/Italic are independent flags; fonts are what they come in.
    /// A variant the family lacks becomes synthesized rather than meaningless.</summary>
    private FontStyle RealStyle
    {
        get
        {
            var f = Family;
            var want = (Bold ? FontStyle.Bold : 0) | (Italic ? FontStyle.Italic : 0);
            // Tries the wanted style first, then each half of it, then regular and any other face.
            // Example: Bold and Italic set on a family with only Regular and Bold faces tries
            // Bold|Italic, then Bold, and stops there, so FauxItalic becomes true.
            foreach (var s in new FontStyle[] { want, want & FontStyle.Bold,
                want & FontStyle.Italic, FontStyle.Regular, FontStyle.Bold,
                FontStyle.Italic, FontStyle.Bold | FontStyle.Italic })
                if (f.IsStyleAvailable(s)) return s;
            return FontStyle.Regular;
        }
    }

    /// <summary>
    /// True when Bold was asked for but the resolved face lacks it, so Draw strokes the outline to
    /// thicken it.
    /// </summary>
    private bool FauxBold => Bold && (RealStyle & FontStyle.Bold) == 0;
    private bool FauxItalic => Italic && (RealStyle & FontStyle.Italic) == 0;

    private Font? font;
    private string fontKey = "";

    public Font Font
    {
        get
        {
            var style = RealStyle;
            // The key includes the resolved style, so toggling Bold or Italic rebuilds the Font
            // even when family and size stay the same.
            var key = $"{FamilyName}|{Size}|{(int)style}";
            if (font == null || key != fontKey)
            {
                // Pixel units make the font's em size equal Size; sizes below 4 are raised to 4
                // for this Font. The one it replaces is this shape's own (a copy makes its own),
                // so it is disposed.
                font?.Dispose();
                font = new Font(Family, Math.Max(4, Size), style, GraphicsUnit.Pixel);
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
    /// Splitting on '\n' always yields at least one element; empty Text gives one empty line, so
    /// Lines.Length is never zero.
    /// </summary>
    public string[] Lines => Text.Split('\n');
    public float LineHeight => Font.GetHeight(measure);

    private float Width(string s)
    {
        if (s.Length == 0) return 0;
        lock (measure)
            return measure.MeasureString(s, Font, PointF.Empty, Ui.Typographic).Width;
    }

    /// <summary>
    /// The box is at least half the font size wide, so blank text still has an area: with Size 40
    /// and only empty lines it is 20 wide.
    /// </summary>
    private float BoxWidth(string[] lines) => Math.Max(Size * 0.5f, lines.Max(Width));

    /// <summary>Left edge of one line, so a ragged-right paragraph is selectable
    /// and hit-testable even when no glyph ended at the box's edge.</summary>
    private float LineX(string[] lines, int i, float box)
    {
        float whole = Width(lines[i]);
        // Example with Right alignment: box 200 and line width 150 give slack 50, so the line
        // starts at Pos.X + 50; Center would give Pos.X + 25.
        float slack = box - whole;
        float factor = Align switch { TextAlign.Center => .5f, TextAlign.Right => 1, _ => 0 };
        return Pos.X + slack * factor;
    }

    public RectangleF TextRect
    {
        get
        {
            var lines = Lines;
            return new RectangleF(Pos.X, Pos.Y,
                BoxWidth(lines), lines.Length * LineHeight);
        }
    }

    /// <summary>
    /// Padding for the Label backing, wider sideways: at Size 30 it grows by 9.6 left and right and
    /// 3.6 above and below.
    /// </summary>
    private RectangleF LabelRect => RectangleF.Inflate(TextRect, Size * .32f, Size * .12f);

    /// <summary>
    /// Each look reports the area its paint can reach, so Hit also covers the label, halo or
    /// shadow.
    /// </summary>
    public override RectangleF Bounds => Look switch
    {
        TextLook.Label => LabelRect,
        TextLook.Outline => RectangleF.Inflate(TextRect, Size * .12f, Size * .12f),
        TextLook.Shadow => RectangleF.Inflate(TextRect, Size * .1f, Size * .1f),
        _ => TextRect,
    };

    /// <summary>The strongest ink the chosen colour can bear (white on dark,
    /// near-black on light) — what a Label behind it and an Outline around it use.</summary>
    private static Color Contrast(Color c) => Ui.Luminance(c) > .6 ? Color.FromArgb(28, 28, 30) : Color.White;

    private GraphicsPath BuildPath()
    {
        var path = new GraphicsPath();
        var lines = Lines;
        float lineHeight = LineHeight;
        float box = BoxWidth(lines);
        var family = Family;
        var style = (int)RealStyle;
        for (int i = 0; i < lines.Length; i++)
        {
            // Empty lines add nothing to the path but still take up a row, because origin is
            // computed from the index i.
            if (lines[i].Length == 0) continue;
            var origin = new PointF(LineX(lines, i, box), Pos.Y + i * lineHeight);
            if (!FauxItalic) path.AddString(lines[i], family, style, Size, origin, Ui.Typographic);
            else
            {
                // No italic face in this family: shear the line's outline about its baseline.
                using var line = new GraphicsPath();
                line.AddString(lines[i], family, style, Size, origin, Ui.Typographic);
                // The baseline is taken as 78% of the line height below the row's top. The matrix
                // maps x to x - 0.2y + 0.2 × baseline, so points on the baseline stay put and each
                // pixel above it leans 0.2 pixel to the right.
                float baseline = origin.Y + lineHeight * .78f;
                using var shear = new Matrix(1, 0, -.2f, 1, .2f * baseline, 0);
                line.Transform(shear);
                path.AddPath(line, false);
            }
        }
        return path;
    }

    public override void Draw(Graphics g, Bitmap source)
    {
        // Returns before Save, so no graphics state is left unrestored.
        if (Text.Length == 0) return;
        // The state is saved because SmoothingMode is changed here; it is restored after painting.
        var saved = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;

        using var path = BuildPath();
        var ink = Color;
        switch (Look)
        {
            case TextLook.Label:
                using (var backing = Ui.RoundRect(LabelRect, Size * .3f))
                using (var fill = new SolidBrush(Color))
                {
                    g.FillPath(fill, backing);
                    // The label is filled with the chosen colour, so the text switches to the
                    // contrasting ink to stay readable on it.
                    ink = Contrast(Color);
                }
                break;
            case TextLook.Outline:
                using (var halo = new Pen(Contrast(Color), Math.Max(2, Size * .16f)) { LineJoin = LineJoin.Round })
                    g.DrawPath(halo, path);
                break;
            case TextLook.Shadow:
                using (var shadow = (GraphicsPath)path.Clone())
                using (var down = new Matrix())
                {
                    down.Translate(Size * .05f, Size * .07f);
                    shadow.Transform(down);
                    // Translucent black, shifted right and down by a fraction of the size, painted
                    // before the text fill so the glyphs cover it.
                    using var b = new SolidBrush(Color.FromArgb(140, 0, 0, 0));
                    g.FillPath(b, shadow);
                }
                break;
        }
        // The text fill comes after every backing, halo or shadow, so those always sit beneath the
        // glyphs.
        using (var brush = new SolidBrush(ink))
            g.FillPath(brush, path);
        if (FauxBold)
        {
            // No bold face in this family: stroke the fill edge.
            using var pen = new Pen(ink, Math.Max(.8f, Size * .045f)) { LineJoin = LineJoin.Round };
            g.DrawPath(pen, path);
        }
        g.Restore(saved);
    }

    public override bool Hit(PointF p, float tol) => RectangleF.Inflate(Bounds, tol, tol).Contains(p);

    public override void Move(float dx, float dy) => Pos = new PointF(Pos.X + dx, Pos.Y + dy);

    // Character index ⇄ caret point, across lines.
    public PointF CaretPoint(int index)
    {
        var lines = Lines;
        int line = 0, start = 0;
        for (int i = 0; i < index && i < Text.Length; i++)
            if (Text[i] == '\n') { line++; start = i + 1; }

        float box = BoxWidth(lines);
        float x = LineX(lines, line, box)
            + Width(Text.Substring(start, Math.Min(index, Text.Length) - start));
        return new PointF(x, Pos.Y + line * LineHeight);
    }

    public int IndexAt(PointF p)
    {
        var lines = Lines;
        // The row is found by dividing by LineHeight and then clamped, so a point above the text
        // maps to the first line and one below it to the last.
        int line = Math.Clamp((int)MathF.Floor((p.Y - Pos.Y) / LineHeight), 0, lines.Length - 1);
        int index = 0;
        // The extra one per line accounts for the '\n' that Lines removed.
        for (int i = 0; i < line; i++) index += lines[i].Length + 1;

        string s = lines[line];
        // Snap to the nearest glyph boundary, not to the end of the line.
        float x = LineX(lines, line, BoxWidth(lines));
        int best = 0;
        float bestDist = float.MaxValue;
        // Tries every boundary from 0 to s.Length, including the line end, measuring each prefix;
        // on ties the earlier index is kept.
        for (int i = 0; i <= s.Length; i++)
        {
            float d = Math.Abs(x + Width(s[..i]) - p.X);
            if (d < bestDist) { bestDist = d; best = i; }
        }
        return index + best;
    }
}
