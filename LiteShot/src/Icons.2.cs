/*
 * Draws the toolbar's vector glyphs, each written in a 24 by 24 coordinate grid. Draw saves the
 * Graphics state, maps the grid onto the target rectangle with a translate and scale, builds one
 * round-capped pen and one solid brush in the requested colour, runs the glyph, then restores the
 * state. Render wraps Draw to produce a square bitmap. Glyphs share small helpers for point lists,
 * rotation about the grid centre, rounded rectangles, centred text and repeated shapes. Any glyph
 * that rotates or clips saves and restores the state around that work, so drawing after it, and
 * the caller's Graphics, are unaffected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace LiteShot;

/// <summary>
/// All of the toolbar's vector icons, drawn on a 24-unit grid with round caps and joins.
/// </summary>
internal static class Icons
{
    /// <summary>Draws a glyph scaled into an arbitrary rectangle.</summary>
    public static void Draw(Graphics g, RectangleF r, Color color, Glyph glyph, float weight = 1.8f)
    {
        // Saving first lets the Restore below undo the smoothing, pixel-offset and transform
        // changes; without it the caller's Graphics would keep the scale for all later drawing.
        GraphicsState state = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.TranslateTransform(r.X, r.Y);
        // The scale maps grid units to pixels: a 48 by 48 rectangle gives a factor of 2, so the
        // grid centre (12,12) lands at r.X+24, r.Y+24. Pen widths scale too, so a weight of 1.8
        // strokes about 3.6 pixels wide. A non-square rectangle scales the two axes differently
        // and stretches circles.
        g.ScaleTransform(r.Width / 24f, r.Height / 24f);
        using Pen p = new(color, weight) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using SolidBrush f = new(color);
        // The glyph strokes with the pen and fills with the brush. Both are disposed as soon as it
        // returns, so a glyph must not keep them.
        glyph(g, p, f);
        g.Restore(state);
    }

    /// <summary>Renders a glyph into a square bitmap.</summary>
    public static Bitmap Render(Glyph glyph, int size, Color color)
    {
        // Premultiplied 32-bit ARGB keeps the anti-aliased edges' alpha in the bitmap.
        Bitmap bmp = new(size, size, PixelFormat.Format32bppPArgb);
        using Graphics g = Graphics.FromImage(bmp);
        // Small icons get a heavier pen: at 16 pixels the scale is 16/24, so a weight of 2 strokes
        // about 1.33 pixels where 1.8 would give 1.2.
        Draw(g, new RectangleF(0, 0, size, size), color, glyph, size <= 20 ? 2f : 1.8f);
        return bmp;
    }

    /// <summary>
    /// The signature every public glyph shares, so a glyph can be passed as a method group.
    /// Coordinates are grid units, and the pen and brush come from Draw.
    /// </summary>
    public delegate void Glyph(Graphics g, Pen pen, Brush fill);

    /// <summary>
    /// Pairs a flat list into points: P(9, 6, 18, 6, 18, 15) gives (9,6), (18,6), (18,15). Integer
    /// division drops an odd trailing value.
    /// </summary>
    private static PointF[] P(params float[] v)
    {
        PointF[] pts = new PointF[v.Length / 2];
        for (int i = 0; i < pts.Length; i++) pts[i] = new PointF(v[i * 2], v[i * 2 + 1]);
        return pts;
    }

    /// <summary>Rotates the drawing around the glyph centre.</summary>
    private static void Rotated(Graphics g, float degrees, Action body)
    {
        // Translating to the centre, rotating, then translating back turns the drawing about
        // (12,12) rather than the grid origin. Restoring afterwards keeps any drawing after the
        // body unrotated.
        GraphicsState state = g.Save();
        g.TranslateTransform(12, 12);
        g.RotateTransform(degrees);
        g.TranslateTransform(-12, -12);
        body();
        g.Restore(state);
    }

    private static GraphicsPath Round(float x, float y, float w, float h, float r)
        => Ui.RoundRect(new RectangleF(x, y, w, h), r);

    /// <summary>
    /// Fills the outline of <paramref name="text"/> horizontally centred on <paramref name="cx"/>,
    /// with its bottom resting on <paramref name="baseline"/>.
    /// </summary>
    private static void Letters(Graphics g, Brush f, string text, float em, float cx, float baseline, FontStyle style = FontStyle.Regular)
    {
        using FontFamily family = new("Segoe UI");
        using GraphicsPath path = new();
        // Laid out at the origin with the em size in grid units, so the outline must be measured
        // and moved afterwards.
        path.AddString(text, family, (int)style, em, PointF.Empty, StringFormat.GenericTypographic);
        // The bounds come from the glyph outline itself, so centring follows the visible ink
        // rather than the font's spacing.
        RectangleF b = path.GetBounds();
        using Matrix m = new();
        // If the bounds start at x=1 and are 10 wide, centring on cx=8.2 shifts the path by
        // 8.2-1-5=2.2. The vertical shift puts the outline's lowest point on the baseline.
        m.Translate(cx - b.X - b.Width / 2, baseline - b.Bottom);
        path.Transform(m);
        g.FillPath(f, path);
    }

    public static void Pen(Graphics g, Pen p, Brush f)
    {
        // The pen is built lying horizontally with its tip at the left, then turned -45 degrees so
        // the tip points down and left.
        Rotated(g, -45, () =>
        {
            using var body = new GraphicsPath();
            body.AddLine(7.6f, 9.6f, 18.2f, 9.6f);
            // Starting at 270 and sweeping 180 degrees rounds the back end, from the top edge
            // through the right to the bottom edge, with radius 2.4 about (18.2,12).
            body.AddArc(15.8f, 9.6f, 4.8f, 4.8f, 270, 180);
            body.AddLine(18.2f, 14.4f, 7.6f, 14.4f);
            body.AddLine(7.6f, 14.4f, 2.6f, 12);
            body.CloseFigure();
            g.DrawPath(p, body);
            // These two cross lines mark off the sharpened section and the cap band.
            g.DrawLine(p, 7.6f, 9.6f, 7.6f, 14.4f);
            g.DrawLine(p, 16.6f, 9.8f, 16.6f, 14.2f);
        });
    }

    public static void Line(Graphics g, Pen p, Brush f) => g.DrawLine(p, 5, 19, 19, 5);

    public static void Arrow(Graphics g, Pen p, Brush f)
    {
        g.DrawLine(p, 5.5f, 18.5f, 17.5f, 6.5f);
        // The head is a right-angle corner at (18,6). The shaft stops just short of that corner,
        // so the rounded caps meet cleanly.
        g.DrawLines(p, P(9, 6, 18, 6, 18, 15));
    }

    public static void Rect(Graphics g, Pen p, Brush f)
    {
        using GraphicsPath path = Round(3.5f, 5.5f, 17, 13, 3.2f);
        g.DrawPath(p, path);
    }

    public static void Ellipse(Graphics g, Pen p, Brush f) => g.DrawEllipse(p, 3.5f, 3.5f, 17, 17);

    public static void Marker(Graphics g, Pen p, Brush f)
    {
        Rotated(g, -45, () =>
        {
            using var body = new GraphicsPath();
            body.AddLine(9.5f, 8.6f, 17.6f, 8.6f);
            // A wider rounded back than Pen's (radius 3.4) gives the marker its chunkier body.
            body.AddArc(14.8f, 8.6f, 6.8f, 6.8f, 270, 180);
            body.AddLine(17.6f, 15.4f, 9.5f, 15.4f);
            body.CloseFigure();
            g.DrawPath(p, body);
            g.DrawPolygon(p, P(9.5f, 10.2f, 5.8f, 10.2f, 3.6f, 11.6f, 3.6f, 13.8f, 9.5f, 13.8f));
        });
        using GraphicsPath stroke = Round(12.5f, 19.4f, 8.5f, 2.2f, 1.1f);
        g.FillPath(f, stroke);
    }

    public static void Text(Graphics g, Pen p, Brush f)
    {
        // The capital and the lowercase letter share the 19.5 baseline, so they sit side by side
        // like a type sample.
        Letters(g, f, "A", 17.5f, 8.2f, 19.5f);
        Letters(g, f, "a", 13f, 17.4f, 19.5f);
    }

    public static void Counter(Graphics g, Pen p, Brush f)
    {
        g.DrawEllipse(p, 3, 3, 18, 18);
        // Bold digit centred slightly right of 12 to balance the figure's shape inside the ring.
        Letters(g, f, "1", 12.5f, 12.2f, 16.6f, FontStyle.Bold);
    }

    public static void Pixelate(Graphics g, Pen p, Brush f)
    {
        RectangleF box = new(3.5f, 3.5f, 17, 17);
        using GraphicsPath frame = Ui.RoundRect(box, 4);
        GraphicsState state = g.Save();
        // The clip to the rounded frame keeps the corner squares from poking past the rounded
        // corners.
        g.SetClip(frame, CombineMode.Intersect);
        // 17/4 gives cells 4.25 units wide. The (col+row) parity test fills 8 of the 16 cells in a
        // checkerboard.
        float cell = box.Width / 4;
        for (int row = 0; row < 4; row++)
            for (int col = 0; col < 4; col++)
                if ((col + row) % 2 == 0)
                    g.FillRectangle(f, box.X + col * cell, box.Y + row * cell, cell, cell);
        // The clip is lifted before the frame is stroked. Otherwise the outer half of the outline
        // would be cut off.
        g.Restore(state);
        g.DrawPath(p, frame);
    }

    public static void FaceBlur(Graphics g, Pen p, Brush f)
    {
        // Twelve 16-degree arcs start every 30 degrees, leaving 14-degree gaps, so the face
        // outline looks dashed.
        for (int i = 0; i < 12; i++) g.DrawArc(p, 3, 3, 18, 18, i * 30 + 6, 16);
        g.FillEllipse(f, 8.4f, 8.6f, 2.2f, 3f);
        g.FillEllipse(f, 13.4f, 8.6f, 2.2f, 3f);
        // In screen coordinates 90 degrees is straight down, so an arc from 25 to 155 degrees is
        // the lower curve, a smile.
        g.DrawArc(p, 8.2f, 10.2f, 7.6f, 5.6f, 25, 130);
    }

    public static void BlurBrush(Graphics g, Pen p, Brush f)
    {
        // The brush is drawn upright and turned 45 degrees. The paint dots that follow stay in
        // unrotated grid space.
        Rotated(g, 45, () =>
        {
            using var handle = new GraphicsPath();
            handle.AddLine(10.4f, 1.8f, 13.6f, 1.8f);
            handle.AddLine(13.6f, 1.8f, 13.2f, 9.6f);
            handle.AddLine(13.2f, 9.6f, 10.8f, 9.6f);
            handle.CloseFigure();
            g.DrawPath(p, handle);
            using var tip = new GraphicsPath();
            tip.AddLine(9.6f, 9.6f, 14.4f, 9.6f);
            tip.AddBezier(14.4f, 9.6f, 15.6f, 13.6f, 14.2f, 16.6f, 12f, 18.8f);
            tip.AddBezier(12f, 18.8f, 9.8f, 16.6f, 8.4f, 13.6f, 9.6f, 9.6f);
            tip.CloseFigure();
            g.FillPath(f, tip);
        });
        // Each tuple is a centre and a radius, turned into a bounding box: (4.2, 20.4, 1.5) fills
        // a 3 by 3 box at (2.7, 18.9).
        foreach (var (x, y, r) in new[] { (4.2f, 20.4f, 1.5f), (8.2f, 21.2f, 1.1f), (2.6f, 16.6f, 1.1f) })
            g.FillEllipse(f, x - r, y - r, r * 2, r * 2);
    }

    public static void Undo(Graphics g, Pen p, Brush f)
    {
        g.DrawLines(p, P(8.6f, 4.6f, 4.2f, 9f, 8.6f, 13.4f));
        using GraphicsPath path = new();
        path.AddLine(4.2f, 9f, 14.5f, 9f);
        // The arc's box centres it at (14.5, 14.25) with radius 5.25. Starting at 270 and sweeping
        // 180 degrees clockwise, it runs from y=9 round the right side to y=19.5, matching the
        // lines on either side.
        path.AddArc(9.25f, 9f, 10.5f, 10.5f, 270, 180);
        path.AddLine(14.5f, 19.5f, 10.5f, 19.5f);
        g.DrawPath(p, path);
    }

    public static void Redo(Graphics g, Pen p, Brush f)
    {
        g.DrawLines(p, P(15.4f, 4.6f, 19.8f, 9f, 15.4f, 13.4f));
        using GraphicsPath path = new();
        path.AddLine(19.8f, 9f, 9.5f, 9f);
        // This mirrors Undo: the negative sweep runs from the top round the left side instead.
        path.AddArc(4.25f, 9f, 10.5f, 10.5f, 270, -180);
        path.AddLine(9.5f, 19.5f, 13.5f, 19.5f);
        g.DrawPath(p, path);
    }

    public static void Upload(Graphics g, Pen p, Brush f)
    {
        using GraphicsPath cloud = new();
        cloud.AddArc(2.6f, 9.6f, 8.8f, 8.8f, 90, 175);
        cloud.AddArc(6.8f, 4.6f, 11.2f, 11.2f, 190, 172);
        cloud.AddArc(13.4f, 10.2f, 8f, 8f, 285, 165);
        // Closing joins the last bump's end back to the first bump's start, giving the cloud its
        // flat base.
        cloud.CloseFigure();
        g.DrawPath(p, cloud);
        g.DrawLine(p, 12.2f, 16.2f, 12.2f, 10.4f);
        g.DrawLines(p, P(9.6f, 12.8f, 12.2f, 10.2f, 14.8f, 12.8f));
    }

    private static void OpenBox(Graphics g, Pen p)
    {
        using GraphicsPath box = new();
        // The outline is traced from the top-left around the bottom to the top-right with negative
        // sweeps. It leaves the top open between x=9 and x=15 for an arrow to pass through.
        box.AddLine(9f, 9.5f, 7.5f, 9.5f);
        box.AddArc(5f, 9.5f, 5f, 5f, 270, -90);
        box.AddArc(5, 16, 5, 5, 180f, -90f);
        box.AddArc(14, 16, 5, 5, 90f, -90f);
        box.AddArc(14f, 9.5f, 5f, 5f, 0, -90);
        box.AddLine(16.5f, 9.5f, 15f, 9.5f);
        g.DrawPath(p, box);
    }

    public static void Share(Graphics g, Pen p, Brush f)
    {
        OpenBox(g, p);
        // For the share icon the arrow points up out of the open box.
        g.DrawLine(p, 12f, 14.5f, 12f, 2.8f);
        g.DrawLines(p, P(8.4f, 6.4f, 12f, 2.8f, 15.6f, 6.4f));
    }

    public static void Save(Graphics g, Pen p, Brush f)
    {
        OpenBox(g, p);
        // For the save icon the same box takes an arrow pointing down into it.
        g.DrawLine(p, 12f, 2.8f, 12f, 14.6f);
        g.DrawLines(p, P(8.4f, 11f, 12f, 14.6f, 15.6f, 11f));
    }

    public static void Search(Graphics g, Pen p, Brush f)
    {
        g.DrawEllipse(p, 3.5f, 3.5f, 13f, 13f);
        using Pen handle = new(p.Color, p.Width * 1.25f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawLine(handle, 15f, 15f, 20.2f, 20.2f);
    }

    public static void Print(Graphics g, Pen p, Brush f)
    {
        using (GraphicsPath paper = new())
        {
            paper.AddLine(7f, 8f, 7f, 5.5f);
            paper.AddArc(7f, 3.5f, 3f, 3f, 180, 90);
            paper.AddArc(14f, 3.5f, 3f, 3f, 270, 90);
            paper.AddLine(17f, 5.5f, 17f, 8f);
            g.DrawPath(p, paper);
        }
        using (GraphicsPath body = new())
        {
            // The body outline starts and ends short of x=7 and x=17, leaving a gap where the tray
            // below overlaps it.
            body.AddLine(6.8f, 17f, 5.5f, 17f);
            body.AddArc(3, 12, 5, 5, 90f, 90f);
            body.AddArc(3, 8, 5, 5, 180f, 90f);
            body.AddArc(16, 8, 5, 5, 270f, 90f);
            body.AddArc(16, 12, 5, 5, 0f, 90f);
            body.AddLine(18.5f, 17f, 17.2f, 17f);
            g.DrawPath(p, body);
        }
        using (GraphicsPath tray = Round(7f, 13.5f, 10f, 7f, 1.4f))
        {
            g.DrawPath(p, tray);
        }
        // Small filled dot acts as the printer's status light.
        g.FillEllipse(f, 16.2f, 10.2f, 1.9f, 1.9f);
    }

    public static void Pin(Graphics g, Pen p, Brush f)
    {
        // The pin is drawn upright and tilted 40 degrees about the centre.
        Rotated(g, 40, () =>
        {
            using var body = new GraphicsPath();
            body.AddLine(9.6f, 4.8f, 9.6f, 9.4f);
            body.AddLine(9.6f, 9.4f, 7f, 12.2f);
            body.AddLine(7f, 12.2f, 7f, 14.2f);
            body.AddLine(7f, 14.2f, 17f, 14.2f);
            body.AddLine(17f, 14.2f, 17f, 12.2f);
            body.AddLine(17f, 12.2f, 14.4f, 9.4f);
            body.AddLine(14.4f, 9.4f, 14.4f, 4.8f);
            g.DrawPath(p, body);
            g.DrawLine(p, 8.2f, 3.6f, 15.8f, 3.6f);
            g.DrawLine(p, 12f, 14.2f, 12f, 21.2f);
        });
    }

    /// <summary>
    /// Four rounded corner brackets: each is a short straight run, a 5-unit-diameter quarter arc
    /// and another run. Ocr and Capture share them.
    /// </summary>
    private static void Corners(Graphics g, Pen p)
    {
        g.DrawLines(p, P(3.8f, 9f, 3.8f, 6.3f));
        g.DrawArc(p, 3.8f, 3.8f, 5f, 5f, 180, 90);
        g.DrawLines(p, P(6.3f, 3.8f, 9f, 3.8f));
        g.DrawLines(p, P(15f, 3.8f, 17.7f, 3.8f));
        g.DrawArc(p, 15.2f, 3.8f, 5f, 5f, 270, 90);
        g.DrawLines(p, P(20.2f, 6.3f, 20.2f, 9f));
        g.DrawLines(p, P(20.2f, 15f, 20.2f, 17.7f));
        g.DrawArc(p, 15.2f, 15.2f, 5f, 5f, 0, 90);
        g.DrawLines(p, P(17.7f, 20.2f, 15f, 20.2f));
        g.DrawLines(p, P(9f, 20.2f, 6.3f, 20.2f));
        g.DrawArc(p, 3.8f, 15.2f, 5f, 5f, 90, 90);
        g.DrawLines(p, P(3.8f, 17.7f, 3.8f, 15f));
    }

    public static void Ocr(Graphics g, Pen p, Brush f)
    {
        Corners(g, p);
        g.DrawLine(p, 8.2f, 9f, 15.8f, 9f);
        g.DrawLine(p, 8.2f, 12f, 15.8f, 12f);
        // The shorter third line suggests the end of a paragraph.
        g.DrawLine(p, 8.2f, 15f, 12.6f, 15f);
    }

    public static void Capture(Graphics g, Pen p, Brush f)
    {
        Corners(g, p);
        g.DrawLine(p, 12f, 8.5f, 12f, 15.5f);
        g.DrawLine(p, 8.5f, 12f, 15.5f, 12f);
    }

    public static void Copy(Graphics g, Pen p, Brush f)
    {
        using GraphicsPath front = Round(8.5f, 8.5f, 12f, 12f, 2.8f);
        g.DrawPath(p, front);
        using GraphicsPath back = new();
        // Only the back square's exposed top and left are traced, counter-clockwise, ending where
        // it meets the front square so it appears behind.
        back.AddLine(15.5f, 8.4f, 15.5f, 6.3f);
        back.AddArc(9.9f, 3.5f, 5.6f, 5.6f, 0, -90);
        back.AddArc(3.5f, 3.5f, 5.6f, 5.6f, 270, -90);
        back.AddArc(3.5f, 9.9f, 5.6f, 5.6f, 180, -90);
        back.AddLine(6.3f, 15.5f, 8.4f, 15.5f);
        g.DrawPath(p, back);
    }

    public static void Check(Graphics g, Pen p, Brush f) => g.DrawLines(p, P(5.5f, 12.5f, 10f, 17f, 18.5f, 7.5f));

    public static void Close(Graphics g, Pen p, Brush f)
    {
        g.DrawLine(p, 6.8f, 6.8f, 17.2f, 17.2f);
        g.DrawLine(p, 17.2f, 6.8f, 6.8f, 17.2f);
    }

    public static void Monitor(Graphics g, Pen p, Brush f)
    {
        using GraphicsPath screen = Round(2.5f, 3.5f, 19f, 13.5f, 2.8f);
        g.DrawPath(p, screen);
        g.DrawLine(p, 12f, 17f, 12f, 20.5f);
        g.DrawLine(p, 8f, 20.5f, 16f, 20.5f);
    }

    public static void Repeat(Graphics g, Pen p, Brush f)
    {
        // Starting at -30 degrees and sweeping 300 leaves a 60-degree gap at the upper right. The
        // arrowhead sits at the arc's top end.
        g.DrawArc(p, 4.5f, 5.2f, 15f, 15f, -30, 300);
        PointF tip = new(13.2f, 5.2f);
        g.DrawLines(p, new[] { new PointF(tip.X - 3.4f, tip.Y - 3.4f), tip, new PointF(tip.X - 3.4f, tip.Y + 3.4f) });
    }

    public static void Folder(Graphics g, Pen p, Brush f)
    {
        using GraphicsPath folder = new();
        folder.AddArc(2.8f, 4.5f, 4f, 4f, 180, 90);
        folder.AddLine(4.8f, 4.5f, 8.8f, 4.5f);
        // This diagonal drops from the tab down to the folder's main top edge.
        folder.AddLine(8.8f, 4.5f, 11f, 7f);
        folder.AddArc(17.2f, 7f, 4f, 4f, 270, 90);
        folder.AddArc(17.2f, 16f, 4f, 4f, 0, 90);
        folder.AddArc(2.8f, 16f, 4f, 4f, 90, 90);
        folder.CloseFigure();
        g.DrawPath(p, folder);
        // The horizontal line separates the open flap from the folder body.
        g.DrawLine(p, 2.8f, 10f, 21.2f, 10f);
    }

    public static void Gear(Graphics g, Pen p, Brush f)
    {
        List<PointF> points = new();
        // Each of 8 teeth spans 45 degrees and adds four points: roots at ±17 degrees on radius
        // 7.1 and tips at ±9.5 degrees on radius 9.4. That makes 32 vertices. For tooth 0, offset
        // 9.5 gives roughly (21.27, 13.55).
        for (int tooth = 0; tooth < 8; tooth++)
        {
            double angle = tooth * 45;
            foreach (var (offset, radius) in new[] { (-17d, 7.1f), (-9.5, 9.4f), (9.5, 9.4f), (17d, 7.1f) })
            {
                double rad = (angle + offset) * Math.PI / 180;
                points.Add(new PointF(12 + (float)Math.Cos(rad) * radius, 12 + (float)Math.Sin(rad) * radius));
            }
        }
        g.DrawPolygon(p, points.ToArray());
        g.DrawEllipse(p, 9, 9, 6, 6);
    }

    public static void Keyboard(Graphics g, Pen p, Brush f)
    {
        using GraphicsPath board = Round(2.5f, 5.5f, 19f, 13f, 2.8f);
        g.DrawPath(p, board);
        // Each key is a 2-unit dot. The 0.1 shift nudges the row's left edge from x to x-0.1.
        foreach (float x in new[] { 6.3f, 9.4f, 12.5f, 15.6f }) g.FillEllipse(f, x - 0.1f, 8.6f, 2f, 2f);
        foreach (float x in new[] { 7.8f, 10.9f, 14f }) g.FillEllipse(f, x - 0.1f, 11.6f, 2f, 2f);
        g.FillEllipse(f, 17.1f, 11.6f, 2f, 2f);
        g.DrawLine(p, 8.5f, 15.4f, 15.5f, 15.4f);
    }

    public static void Power(Graphics g, Pen p, Brush f)
    {
        // Starting at -50 degrees and sweeping 280 leaves an 80-degree gap centred on the top. The
        // stem passes through that gap.
        g.DrawArc(p, 4.5f, 5f, 15f, 15f, -50, 280);
        g.DrawLine(p, 12, 3, 12, 11);
    }

    private static void Sparkle(Graphics g, Pen p, Brush f, float cx, float cy, float r, bool filled)
    {
        PointF[] tips = { new(cx, cy - r), new(cx + r, cy), new(cx, cy + r), new(cx - r, cy) };
        using GraphicsPath star = new();
        for (int i = 0; i < 4; i++)
        {
            PointF a = tips[i];
            PointF b = tips[(i + 1) % 4];
            // Both curve controls sit at one point, pulled in to 0.12 of the way toward the two
            // tips' sum. For r=8 with the top and right tips, that is (cx+0.96, cy-0.96), which
            // bows each edge inward.
            PointF pinch = new(cx + (a.X - cx + b.X - cx) * 0.12f, cy + (a.Y - cy + b.Y - cy) * 0.12f);
            star.AddBezier(a, pinch, pinch, b);
        }
        star.CloseFigure();
        // A filled sparkle uses the brush; an outlined one uses the pen.
        if (filled) g.FillPath(f, star);
        else g.DrawPath(p, star);
    }

    public static void Sparkles(Graphics g, Pen p, Brush f)
    {
        // One large outlined sparkle with two small filled ones at the upper and lower right.
        Sparkle(g, p, f, 10f, 13.5f, 8f, false);
        Sparkle(g, p, f, 18.6f, 5.4f, 3.6f, true);
        Sparkle(g, p, f, 19f, 18.4f, 2.6f, true);
    }

    public static void Video(Graphics g, Pen p, Brush f)
    {
        using GraphicsPath body = Round(2.5f, 6f, 13.5f, 12f, 3f);
        g.DrawPath(p, body);
        // This six-point outline is the lens housing beside the camera body.
        g.DrawPolygon(p, P(16f, 10.6f, 20.4f, 7.9f, 21.5f, 8.6f, 21.5f, 15.4f, 20.4f, 16.1f, 16f, 13.4f));
    }

    public static void Clock(Graphics g, Pen p, Brush f)
    {
        g.DrawEllipse(p, 3.5f, 3.5f, 17f, 17f);
        g.DrawLines(p, P(12f, 7.5f, 12f, 12f, 15.2f, 14f));
    }

    public static void Update(Graphics g, Pen p, Brush f)
    {
        g.DrawEllipse(p, 3, 3, 18, 18);
        g.DrawLine(p, 12f, 7.5f, 12f, 16f);
        g.DrawLines(p, P(8.4f, 12.6f, 12f, 16.2f, 15.6f, 12.6f));
    }
}
