/*
 * Draws a fixed set of line icons authored on a 24-unit square and scales them into any target
 * rectangle. Every public glyph method matches the Glyph signature and draws only with the pen and
 * brush it is handed. Draw saves the Graphics state, turns on antialiasing, sets up a
 * translate-and-scale transform, builds a round-capped pen and a solid brush in one colour, calls
 * the glyph, then restores the state. Render wraps Draw to return a square bitmap. The private
 * helpers build point arrays, rotate drawing about the box center, wrap rounded rectangles and
 * turn text into filled outlines; all of them assume the 24-unit transform is already in place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace LiteShot;

// The app's own icon set: one stroke grammar for everything (1.8 px round caps/joins on a 24-unit
// box, single style). Drawn with plain GDI+ so a glyph is crisp at any size and in any theme;
// `Render` rasterizes one into a bitmap.
internal static class Icons
{
    // A glyph draws itself inside the ambient 24×24 space. Filled spots use the brush; everything
    // else leaves the stroke pen (set up by `Draw`) alone.
    public delegate void Glyph(Graphics g, Pen pen, Brush fill);

    // Draws INTO `g`'s current transform: a 24×24 glyph scaled to fill `r`. `color` is the single
    // ink for both pen and fill. Leaves `g` exactly as it found it.
    public static void Draw(Graphics g, RectangleF r, Color color, Glyph glyph, float weight = 1.8f)
    {
        // Saving first lets the Restore at the end undo the smoothing settings and both
        // transforms. The caller's own transform and quality modes therefore come back after the
        // glyph has drawn.
        GraphicsState state = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        // These calls prepend by default, so a glyph point is scaled first and then shifted. For
        // example, r = (100, 50, 48, 48) gives a scale of 2, so glyph point (12, 12) lands at
        // (124, 74). A non-square r stretches the glyph unevenly.
        g.TranslateTransform(r.X, r.Y);
        g.ScaleTransform(r.Width / 24f, r.Height / 24f);

        using Pen pen = new(color, weight) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using SolidBrush fill = new(color);
        // The pen and brush are disposed as soon as Draw returns, so a glyph must not keep either
        // one.
        glyph(g, pen, fill);
        g.Restore(state);
    }

    // A glyph as its own bitmap (32bpp ARGB, transparent background). Small sizes get a slightly
    // heavier stroke so they stay legible.
    public static Bitmap Render(Glyph glyph, int size, Color color)
    {
        Bitmap bitmap = new(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using Graphics g = Graphics.FromImage(bitmap);
        // At 20 px and below the weight rises to 2. At size 16 the scale is 16/24 ≈ 0.67, so the
        // stroke is about 1.33 px wide instead of 1.2 px with 1.8. The caller owns the returned
        // bitmap.
        Draw(g, new RectangleF(0f, 0f, size, size), color, glyph, weight: size <= 20 ? 2f : 1.8f);
        return bitmap;
    }

    // ---- helpers -----------------

    // Open stroke through points: v = x0,y0,x1,y1,…
    private static PointF[] P(params float[] v)
    {
        // Values are read as x,y pairs in order. Integer division drops an odd trailing value, so
        // five values give two points.
        PointF[] pts = new PointF[v.Length / 2];
        for (int i = 0; i < pts.Length; i++) pts[i] = new PointF(v[i * 2], v[i * 2 + 1]);
        return pts;
    }

    // Draws `body` rotated `degrees` about the 24-unit center — the "diagonal" icons (pen, marker, blur
    // brush) are authored flat and then tilted. Transforms compose oldest-first: translate to (12,12),
    // rotate, translate back, then `body` draws in ordinary x,y.
    private static void Rotated(Graphics g, float degrees, Action body)
    {
        // This save nests inside Draw's saved state, so the rotation is undone before anything
        // after `body` draws. Marker relies on this to draw its tip level.
        GraphicsState state = g.Save();
        g.TranslateTransform(12f, 12f);
        // With y pointing down, positive degrees turn clockwise on screen. Pen's -45 swings its
        // left-hand point (x 2.6) down to the bottom-left, and BlurBrush's +45 swings its bottom
        // point (y 18.8) to the bottom-left.
        g.RotateTransform(degrees);
        g.TranslateTransform(-12f, -12f);
        body();
        g.Restore(state);
    }

    // A rounded rectangle, both corners by `r` (a wrapper around the shared UI `RoundRect`).
    private static GraphicsPath Round(float x, float y, float w, float h, float r) => Ui.RoundRect(new RectangleF(x, y, w, h), r);

    // Flattens `text` to outline geometry in Segoe UI and centers its INK on (cx, baseline).
    private static void Letters(Graphics g, Brush f, string text, float em, float cx, float baseline, FontStyle style = FontStyle.Regular)
    {
        using FontFamily family = new("Segoe UI");
        using GraphicsPath path = new();
        // The em size is given in the same 24-unit space, so lettering scales with the glyph. The
        // string is placed at the origin first and moved afterwards.
        path.AddString(text, family, (int)style, em, PointF.Empty, StringFormat.GenericTypographic);
        // The bounds come from the outline itself, not from the font's line box. Centering
        // therefore uses the visible ink, and side bearings and ascent padding play no part.
        RectangleF b = path.GetBounds();
        using Matrix m = new();
        // Worked example: if "A" has bounds X 1, Width 11, Bottom 16, then with cx 8.2 and
        // baseline 19.5 the shift is (8.2 − 1 − 5.5, 19.5 − 16) = (1.7, 3.5). The ink ends up
        // centered on 8.2, with its lowest point on 19.5; a letter with a descender would rest
        // that descender on the line.
        m.Translate(cx - b.X - b.Width / 2f, baseline - b.Bottom);
        path.Transform(m);
        // The outline is filled, never stroked, so the pen weight has no effect on lettering.
        g.FillPath(f, path);
    }

    // ---- glyphs (filled squiggles/brush-decals use `fill`; rotated ones use `Rotated`) --------

    // Pen: a nib (outline + tip band + cap divide), tilted.
    public static void Pen(Graphics g, Pen p, Brush f) => Rotated(g, -45f, () =>
    {
        using GraphicsPath nib = new();
        // The nib is one closed path: a straight top edge, then a semicircle of radius 2.4
        // rounding the right end around y 12, then the bottom edge back, then a slope to the point
        // at (2.6, 12). CloseFigure joins the point back to the start.
        nib.AddLine(7.6f, 9.6f, 18.2f, 9.6f);
        nib.AddArc(15.8f, 9.6f, 4.8f, 4.8f, 270f, 180f);
        nib.AddLine(18.2f, 14.4f, 7.6f, 14.4f);
        nib.AddLine(7.6f, 14.4f, 2.6f, 12f);
        nib.CloseFigure();
        g.DrawPath(p, nib);
        // Two vertical strokes cross the body: one where the point begins (x 7.6) and one just
        // inside the rounded end.
        g.DrawLine(p, 7.6f, 9.6f, 7.6f, 14.4f);
        g.DrawLine(p, 16.6f, 9.8f, 16.6f, 14.2f);
    });

    public static void Line(Graphics g, Pen p, Brush f) => g.DrawLine(p, 5, 19, 19, 5);

    public static void Arrow(Graphics g, Pen p, Brush f)
    {
        // The shaft stops at (17.5, 6.5), just short of the head's corner at (18, 6), so its round
        // cap does not poke past the open right-angle head.
        g.DrawLine(p, 5.5f, 18.5f, 17.5f, 6.5f);
        g.DrawLines(p, P(9f, 6f, 18f, 6f, 18f, 15f));
    }

    public static void Rect(Graphics g, Pen p, Brush f)
    {
        using GraphicsPath r = Round(3.5f, 5.5f, 17f, 13f, 3.2f);
        g.DrawPath(p, r);
    }

    public static void Ellipse(Graphics g, Pen p, Brush f) => g.DrawEllipse(p, 3.5f, 3.5f, 17f, 17f);

    public static void Marker(Graphics g, Pen p, Brush f)
    {
        // Only the body turns; the filled chisel band below is drawn after Rotated returns, so it
        // sits level at the bottom right.
        Rotated(g, -45f, () =>
        {
            using GraphicsPath outline = new();
            outline.AddLine(9.5f, 8.6f, 17.6f, 8.6f);
            outline.AddArc(14.8f, 8.6f, 6.8f, 6.8f, 270f, 180f);
            outline.AddLine(17.6f, 15.4f, 9.5f, 15.4f);
            outline.CloseFigure();
            g.DrawPath(p, outline);
            // This is the tapered tip on the left of the body. It shares the body's x 9.5 edge and
            // narrows to a flat end at x 3.6.
            g.DrawPolygon(p, P(9.5f, 10.2f, 5.8f, 10.2f, 3.6f, 11.6f, 3.6f, 13.8f, 9.5f, 13.8f));
        });
        using GraphicsPath tip = Round(12.5f, 19.4f, 8.5f, 2.2f, 1.1f);
        g.FillPath(f, tip);
    }

    // Two letterforms (A + lowercase a). Real proportions: a ~cap-height 'A', x-height 'a'.
    public static void Text(Graphics g, Pen p, Brush f)
    {
        // Both letters share the 19.5 line, so their bottoms align. The larger "A" is centered at
        // 8.2 and the smaller "a" at 17.4.
        Letters(g, f, "A", 17.5f, 8.2f, 19.5f, FontStyle.Regular);
        Letters(g, f, "a", 13f, 17.4f, 19.5f, FontStyle.Regular);
    }

    public static void Counter(Graphics g, Pen p, Brush f)
    {
        g.DrawEllipse(p, 3f, 3f, 18f, 18f);
        // The bold "1" is centered at 12.2, a touch right of the ring's center, with the bottom of
        // its ink at 16.6.
        Letters(g, f, "1", 12.5f, 12.2f, 16.6f, FontStyle.Bold);
    }

    public static void Pixelate(Graphics g, Pen p, Brush f)
    {
        RectangleF r = new(3.5f, 3.5f, 17f, 17f);
        using GraphicsPath clip = Ui.RoundRect(r, 4f);
        GraphicsState state = g.Save();
        // Intersecting keeps any clip the caller already set. It also rounds off the outer corners
        // of the corner squares.
        g.SetClip(clip, CombineMode.Intersect);
        // The cell is 17 / 4 = 4.25 units. Cells where col + row is even are filled, which is 8 of
        // 16 in a checkerboard that starts with the top-left cell.
        float cell = r.Width / 4f;
        for (int row = 0; row < 4; row++)
            for (int col = 0; col < 4; col++)
                if ((col + row) % 2 == 0)
                    g.FillRectangle(f, r.X + col * cell, r.Y + row * cell, cell, cell);
        // Restoring before the outline drops the clip, so the whole stroke width of the border is
        // drawn rather than only its inner half.
        g.Restore(state);
        g.DrawPath(p, clip);
    }

    // Face blur: a head circle and a shoulders arc, with four small squares over the face — two in
    // full ink, two in the pen's own color at half alpha.
    public static void FaceBlur(Graphics g, Pen p, Brush f)
    {
        g.DrawEllipse(p, 6.6f, 3.8f, 10.8f, 10.8f);
        using (GraphicsPath body = new())
        {
            // The two Beziers meet at (12, 15.1) and mirror each other, giving a shoulder curve
            // that stays open along the bottom at y 21.
            body.AddBezier(4.6f, 21f, 5.2f, 17.4f, 8.2f, 15.1f, 12f, 15.1f);
            body.AddBezier(12f, 15.1f, 15.8f, 15.1f, 18.8f, 17.4f, 19.4f, 21f);
            g.DrawPath(p, body);
        }
        Color c = p.Color;
        using SolidBrush dim = new(Color.FromArgb(c.A / 2, c));
        // The four 2.5-unit squares form a 2 × 2 grid with a 0.4 gap. The top-left and
        // bottom-right squares use full ink, and the other diagonal uses the dim brush.
        foreach ((float x, float y, bool filled) in new[]{ (9.3f, 6.5f, true), (12.2f, 9.4f, true), (12.2f, 6.5f, false), (9.3f, 9.4f, false) })
        {
            using GraphicsPath square = Round(x, y, 2.5f, 2.5f, 0.5f);
            g.FillPath(filled ? f : dim, square);
        }
    }

    // Hide personal info: an eye with a slash through it.
    public static void HidePersonal(Graphics g, Pen p, Brush f)
    {
        using (GraphicsPath eye = new())
        {
            // Four Beziers trace the almond shape: from the left corner (2.8, 12) over the top to
            // the right corner (21.2, 12), then back underneath. The last curve ends where the
            // first began, so the outline is unbroken without CloseFigure.
            eye.AddBezier(2.8f, 12f, 5.2f, 7.6f, 8.4f, 5.6f, 12f, 5.6f);
            eye.AddBezier(12f, 5.6f, 15.6f, 5.6f, 18.8f, 7.6f, 21.2f, 12f);
            eye.AddBezier(21.2f, 12f, 18.8f, 16.4f, 15.6f, 18.4f, 12f, 18.4f);
            eye.AddBezier(12f, 18.4f, 8.4f, 18.4f, 5.2f, 16.4f, 2.8f, 12f);
            g.DrawPath(p, eye);
        }
        // The pupil is a circle of radius 2.8 centered on (12, 12).
        g.DrawEllipse(p, 9.2f, 9.2f, 5.6f, 5.6f);
        // The slash is drawn last so it crosses over both the eye and the pupil.
        g.DrawLine(p, 4.5f, 3.8f, 19.5f, 20.2f);
    }

    // Blur brush: a brush tilted 45° (outlined handle, filled bristle tuft) scattering a dot stipple
    // at its tip.
    public static void BlurBrush(Graphics g, Pen p, Brush f)
    {
        Rotated(g, 45f, () =>
        {
            using GraphicsPath handle = new();
            // The handle is a quadrilateral that narrows from 3.2 units wide at the top to 2.4
            // where it meets the tuft.
            handle.AddLine(10.4f, 1.8f, 13.6f, 1.8f);
            handle.AddLine(13.6f, 1.8f, 13.2f, 9.6f);
            handle.AddLine(13.2f, 9.6f, 10.8f, 9.6f);
            handle.CloseFigure();
            g.DrawPath(p, handle);
            using GraphicsPath tuft = new();
            // The tuft's flat top (9.6 to 14.4) is wider than the handle. Two mirrored curves
            // bring it to a point at (12, 18.8).
            tuft.AddLine(9.6f, 9.6f, 14.4f, 9.6f);
            tuft.AddBezier(14.4f, 9.6f, 15.6f, 13.6f, 14.2f, 16.6f, 12f, 18.8f);
            tuft.AddBezier(12f, 18.8f, 9.8f, 16.6f, 8.4f, 13.6f, 9.6f, 9.6f);
            tuft.CloseFigure();
            g.FillPath(f, tuft);
        });
        // dot stipple under the tip (the brush is tilted 45°, so its tip is bottom-left).
        foreach ((float x, float y, float r) in new[]{ (4.2f, 20.4f, 1.5f), (8.2f, 21.2f, 1.1f), (2.6f, 16.6f, 1.1f) })
            g.FillEllipse(f, x - r, y - r, r * 2f, r * 2f);
    }

    // Undo/redo: a chevron arrow-head on a half-circle arc that ends in a horizontal tail.
    public static void Undo(Graphics g, Pen p, Brush f)
    {
        // This is a left-pointing chevron whose tip (4.2, 9) is also where the tail starts, so the
        // two strokes meet cleanly.
        g.DrawLines(p, P(8.6f, 4.6f, 4.2f, 9f, 8.6f, 13.4f));
        using GraphicsPath tail = new();
        tail.AddLine(4.2f, 9f, 14.5f, 9f);
        // The arc box spans x 9.25–19.75 and y 9–19.5, a circle of radius 5.25 centered at (14.5,
        // 14.25). It starts at its top (14.5, 9), where the line ends, and sweeps 180° clockwise
        // around the right side to its bottom (14.5, 19.5).
        tail.AddArc(9.25f, 9f, 10.5f, 10.5f, 270f, 180f);
        tail.AddLine(14.5f, 19.5f, 10.5f, 19.5f);
        g.DrawPath(p, tail);
    }

    public static void Redo(Graphics g, Pen p, Brush f)
    {
        g.DrawLines(p, P(15.4f, 4.6f, 19.8f, 9f, 15.4f, 13.4f));
        using GraphicsPath tail = new();
        tail.AddLine(19.8f, 9f, 9.5f, 9f);
        // This mirrors Undo. A reflection reverses drawing direction, so the sweep is -180: from
        // the top (9.5, 9) around the left side to the bottom (9.5, 19.5).
        tail.AddArc(4.25f, 9f, 10.5f, 10.5f, 270f, -180f);
        tail.AddLine(9.5f, 19.5f, 13.5f, 19.5f);
        g.DrawPath(p, tail);
    }

    // Upload: a cloud with an upward arrow inside it.
    public static void Upload(Graphics g, Pen p, Brush f)
    {
        using GraphicsPath cloud = new();
        // Three arcs form the left, top and right lobes, and the path joins consecutive arcs with
        // straight segments. The right lobe ends at 450° (its bottom, about (17.4, 18.2)), and
        // CloseFigure runs the flat base back to the left lobe's start at about (7, 18.4).
        cloud.AddArc(2.6f, 9.6f, 8.8f, 8.8f, 90f, 175f);
        cloud.AddArc(6.8f, 4.6f, 11.2f, 11.2f, 190f, 172f);
        cloud.AddArc(13.4f, 10.2f, 8f, 8f, 285f, 165f);
        cloud.CloseFigure();
        g.DrawPath(p, cloud);
        g.DrawLine(p, 12.2f, 16.2f, 12.2f, 10.4f);
        // The chevron's tip (12.2, 10.2) sits just above the shaft's end at 10.4, so the round
        // caps merge.
        g.DrawLines(p, P(9.6f, 12.8f, 12.2f, 10.2f, 14.8f, 12.8f));
    }

    // An open tray — "export this file" — shared by Share and Save, which differ only in the
    // arrow direction drawn over it.
    private static void OpenBox(Graphics g, Pen p)
    {
        using GraphicsPath tray = new();
        // The path starts at the inner top-left (9, 9.5) and runs counter-clockwise with -90°
        // sweeps: down the left side, along the bottom, up the right side, and in to (15, 9.5).
        // The tray spans x 5–19 and y 9.5–21, and the top is left open between x 9 and 15 for the
        // arrow.
        tray.AddLine(9f, 9.5f, 7.5f, 9.5f);
        tray.AddArc(5f, 9.5f, 5f, 5f, 270f, -90f);
        tray.AddArc(5f, 16f, 5f, 5f, 180f, -90f);
        tray.AddArc(14f, 16f, 5f, 5f, 90f, -90f);
        tray.AddArc(14f, 9.5f, 5f, 5f, 0f, -90f);
        tray.AddLine(16.5f, 9.5f, 15f, 9.5f);
        g.DrawPath(p, tray);
    }

    public static void Share(Graphics g, Pen p, Brush f)
    {
        OpenBox(g, p);
        // The shaft starts inside the tray at 14.5 and rises through the open top to the chevron
        // tip at 2.8.
        g.DrawLine(p, 12f, 14.5f, 12f, 2.8f);
        g.DrawLines(p, P(8.4f, 6.4f, 12f, 2.8f, 15.6f, 6.4f)); // open chevron up (system-share)
    }

    public static void Save(Graphics g, Pen p, Brush f)
    {
        OpenBox(g, p);
        // This reverses Share: the shaft runs from 2.8 down to 14.6, which is the chevron's tip.
        g.DrawLine(p, 12f, 2.8f, 12f, 14.6f);
        g.DrawLines(p, P(8.4f, 11f, 12f, 14.6f, 15.6f, 11f)); // open chevron down (download/save)
    }

    // Search: a clean open magnifier.
    public static void Search(Graphics g, Pen p, Brush f)
    {
        g.DrawEllipse(p, 3.5f, 3.5f, 13f, 13f);
        using Pen handle = new(p.Color, p.Width * 1.25f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawLine(handle, 15f, 15f, 20.2f, 20.2f);
    }

    // Print: paper emerging from the top, the machine body, paper coming out the bottom.
    public static void Print(Graphics g, Pen p, Brush f)
    {
        using (GraphicsPath top = new())
        {
            // The top is an open, upside-down U with corners of radius 1.5, from (7, 8) up and
            // across to (17, 8).
            top.AddLine(7f, 8f, 7f, 5.5f);
            top.AddArc(7f, 3.5f, 3f, 3f, 180f, 90f);
            top.AddArc(14f, 3.5f, 3f, 3f, 270f, 90f);
            top.AddLine(17f, 5.5f, 17f, 8f);
            g.DrawPath(p, top);
        }
        using (GraphicsPath body = new())
        {
            // The body spans x 3–21 and y 8–17 with corners of radius 2.5. It is left open along
            // the bottom between x 6.8 and 17.2, where the paper below overlaps it.
            body.AddLine(6.8f, 17f, 5.5f, 17f);
            body.AddArc(3, 12, 5, 5, 90f, 90f);
            body.AddArc(3, 8, 5, 5, 180f, 90f);
            body.AddArc(16, 8, 5, 5, 270f, 90f);
            body.AddArc(16, 12, 5, 5, 0f, 90f);
            body.AddLine(18.5f, 17f, 17.2f, 17f);
            g.DrawPath(p, body);
        }
        using (GraphicsPath paper = Round(7f, 13.5f, 10f, 7f, 1.4f))
            g.DrawPath(p, paper);
        g.FillEllipse(f, 16.2f, 10.2f, 1.9f, 1.9f); // status light
    }

    public static void Pin(Graphics g, Pen p, Brush f) => Rotated(g, 40f, () =>
    {
        using GraphicsPath pin = new();
        // The pin is an open outline: up the shaft's left side, out to the collar, across the base
        // at y 14.2, then back up the right side. The wider cap line and the needle along x 12 are
        // separate strokes.
        pin.AddLine(9.6f, 4.8f, 9.6f, 9.4f);
        pin.AddLine(9.6f, 9.4f, 7f, 12.2f);
        pin.AddLine(7f, 12.2f, 7f, 14.2f);
        pin.AddLine(7f, 14.2f, 17f, 14.2f);
        pin.AddLine(17f, 14.2f, 17f, 12.2f);
        pin.AddLine(17f, 12.2f, 14.4f, 9.4f);
        pin.AddLine(14.4f, 9.4f, 14.4f, 4.8f);
        g.DrawPath(p, pin);
        g.DrawLine(p, 8.2f, 3.6f, 15.8f, 3.6f);
        g.DrawLine(p, 12, 14.2f, 12, 21.2f);
    });

    // Corner brackets framing a region, shared by Ocr and Capture.
    private static void Corners(Graphics g, Pen p)
    {
        // Each bracket is two short straight stubs joined by a quarter arc of radius 2.5. The
        // pieces are drawn separately, so every stub ends in its own round cap. The middle of each
        // side, from 9 to 15, stays empty.
        g.DrawLines(p, P(3.8f, 9f, 3.8f, 6.3f));
        g.DrawArc(p, 3.8f, 3.8f, 5f, 5f, 180f, 90f);
        g.DrawLines(p, P(6.3f, 3.8f, 9f, 3.8f));
        g.DrawLines(p, P(15f, 3.8f, 17.7f, 3.8f));
        g.DrawArc(p, 15.2f, 3.8f, 5f, 5f, 270f, 90f);
        g.DrawLines(p, P(20.2f, 6.3f, 20.2f, 9f));
        g.DrawLines(p, P(20.2f, 15f, 20.2f, 17.7f));
        g.DrawArc(p, 15.2f, 15.2f, 5f, 5f, 0f, 90f);
        g.DrawLines(p, P(17.7f, 20.2f, 15f, 20.2f));
        g.DrawLines(p, P(9f, 20.2f, 6.3f, 20.2f));
        g.DrawArc(p, 3.8f, 15.2f, 5f, 5f, 90f, 90f);
        g.DrawLines(p, P(3.8f, 17.7f, 3.8f, 15f));
    }

    // OCR: text lines inside corner brackets.
    public static void Ocr(Graphics g, Pen p, Brush f)
    {
        Corners(g, p);
        g.DrawLine(p, 8.2f, 9f, 15.8f, 9f);
        g.DrawLine(p, 8.2f, 12f, 15.8f, 12f);
        // The last line is shorter than the two above it, like a paragraph ending mid-line.
        g.DrawLine(p, 8.2f, 15f, 12.6f, 15f);
    }

    // Ask AI: a chat bubble with a sparkle on it.
    public static void AskAi(Graphics g, Pen p, Brush f)
    {
        using (GraphicsPath bubble = new())
        {
            // The bubble's corners all have radius 3. The bottom edge runs left to 10.5, dips to a
            // tail tip at (6.5, 20.5), and comes back up at 6.8. The bottom-left arc then starts
            // at (6, 17), and CloseFigure returns to the top-left arc's start.
            bubble.AddArc(3, 4, 6, 6, 180f, 90f);
            bubble.AddArc(15, 4, 6, 6, 270f, 90f);
            bubble.AddArc(15, 11, 6, 6, 0f, 90f);
            bubble.AddLine(18f, 17f, 10.5f, 17f);
            bubble.AddLine(10.5f, 17f, 6.5f, 20.5f);
            bubble.AddLine(6.5f, 20.5f, 6.8f, 17f);
            bubble.AddArc(3, 11, 6, 6, 90f, 90f);
            bubble.CloseFigure();
            g.DrawPath(p, bubble);
        }
        using GraphicsPath star = new();
        // Four tips lie 3.5 units from (12, 10.7) on the axes, with four inner points 0.9 off both
        // axes between them. The result is a concave four-pointed sparkle.
        star.AddPolygon(P(12f, 7.2f, 12.9f, 9.8f, 15.5f, 10.7f, 12.9f, 11.6f, 12f, 14.2f, 11.1f, 11.6f, 8.5f, 10.7f, 11.1f, 9.8f));
        g.FillPath(f, star);
    }

    // Find text: a column of text lines hit by a magnifier — the "locate text" idiom.
    public static void FindText(Graphics g, Pen p, Brush f)
    {
        g.DrawLine(p, 3.5f, 5.5f, 16.5f, 5.5f);
        g.DrawLine(p, 3.5f, 10.5f, 9f, 10.5f);
        g.DrawLine(p, 3.5f, 15.5f, 7.5f, 15.5f);
        // The lens is centered at (14.4, 13.4) with radius 3.8, overlapping the right end of the
        // text lines, which shorten from 13 to 5.5 to 4 units.
        g.DrawEllipse(p, 10.6f, 9.6f, 7.6f, 7.6f);
        using Pen handle = new(p.Color, p.Width * 1.25f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawLine(handle, 17.2f, 16.2f, 20.6f, 19.6f);
    }

    public static void Capture(Graphics g, Pen p, Brush f)
    {
        Corners(g, p);
        // This is a crosshair centered at (12, 12) with arms of 3.5 inside the corner brackets.
        g.DrawLine(p, 12, 8.5f, 12, 15.5f);
        g.DrawLine(p, 8.5f, 12, 15.5f, 12);
    }

    public static void Copy(Graphics g, Pen p, Brush f)
    {
        using GraphicsPath back = Round(8.5f, 8.5f, 12f, 12f, 2.8f);
        g.DrawPath(p, back);
        using GraphicsPath front = new();
        // Only the top and left sides of the upper-left sheet are drawn. They stop at 8.4, just
        // short of the full square's edges at 8.5, so that sheet reads as lying behind it.
        front.AddLine(15.5f, 8.4f, 15.5f, 6.3f);
        front.AddArc(9.9f, 3.5f, 5.6f, 5.6f, 0f, -90f);
        front.AddArc(3.5f, 3.5f, 5.6f, 5.6f, 270f, -90f);
        front.AddArc(3.5f, 9.9f, 5.6f, 5.6f, 180f, -90f);
        front.AddLine(6.3f, 15.5f, 8.4f, 15.5f);
        g.DrawPath(p, front);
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
        g.DrawLine(p, 12, 17f, 12, 20.5f);
        g.DrawLine(p, 8, 20.5f, 16, 20.5f);
    }

    // Scroll capture: an open-bottomed frame with an arrow running down out of it — reads as "capture,
    // then keep going past what's on screen".
    public static void ScrollCapture(Graphics g, Pen p, Brush f)
    {
        using GraphicsPath frame = new();
        frame.AddLine(4.5f, 14.5f, 4.5f, 6.5f);
        frame.AddArc(4.5f, 3f, 6f, 6f, 180f, 90f);
        frame.AddArc(13.5f, 3f, 6f, 6f, 270f, 90f);
        frame.AddLine(19.5f, 6.5f, 19.5f, 14.5f);
        g.DrawPath(p, frame);
        g.DrawLine(p, 12, 8f, 12, 20.5f);
        g.DrawLines(p, P(8.5f, 17f, 12f, 20.5f, 15.5f, 17f)); // there's more below, so you keep going
    }

    public static void Repeat(Graphics g, Pen p, Brush f)
    {
        // The ring is centered at (12, 12.7) with radius 7.5. It starts at -30° (upper right) and
        // sweeps 300° clockwise to end at its top (12, 5.2), leaving a gap on the upper right.
        g.DrawArc(p, 4.5f, 5.2f, 15f, 15f, -30f, 300f); // open ring
        PointF head = new(13.2f, 5.2f);
        // The head's point sits just right of the ring's end. Its arms go up-left and down-left,
        // so it points along the clockwise direction of travel.
        g.DrawLines(p, [new(head.X - 3.4f, head.Y - 3.4f), head, new(head.X - 3.4f, head.Y + 3.4f)]); // closing arrow head
    }

    public static void Folder(Graphics g, Pen p, Brush f)
    {
        using GraphicsPath fld = new();
        // The tab has a rounded top-left corner, runs to 8.8 and slants down to (11, 7). The path
        // then adds a straight line to the top-right arc's start at (19.2, 7).
        fld.AddArc(2.8f, 4.5f, 4f, 4f, 180f, 90f);
        fld.AddLine(4.8f, 4.5f, 8.8f, 4.5f);
        fld.AddLine(8.8f, 4.5f, 11f, 7f);
        fld.AddArc(17.2f, 7f, 4f, 4f, 270f, 90f);
        fld.AddArc(17.2f, 16f, 4f, 4f, 0f, 90f);
        fld.AddArc(2.8f, 16f, 4f, 4f, 90f, 90f);
        fld.CloseFigure();
        g.DrawPath(p, fld);
        // This full-width line at y 10 marks the front flap.
        g.DrawLine(p, 2.8f, 10f, 21.2f, 10f);
    }

    public static void Gear(Graphics g, Pen p, Brush f)
    {
        // 8-point star outline + a hub circle — one clean weight, no wobble at tiny sizes.
        List<PointF> pts = [];
        for (int i = 0; i < 8; i++)
        {
            // Each tooth adds four points in angle order: root points at radius 7.1 on ±17° and
            // tip points at radius 9.4 on ±9.5°. For the first tooth, −9.5° gives about (21.27,
            // 10.45). The 32 points run clockwise on screen, and the gap between teeth follows the
            // root.
            double center = i * 45d;
            foreach ((double off, float rad) in new[] { (-17d, 7.1f), (-9.5, 9.4f), (9.5, 9.4f), (17d, 7.1f) })
            {
                double a = (center + off) * Math.PI / 180d;
                pts.Add(new PointF(12 + (float)Math.Cos(a) * rad, 12 + (float)Math.Sin(a) * rad));
            }
        }
        // DrawPolygon joins the last point back to the first, closing the gap between the eighth
        // tooth and the first.
        g.DrawPolygon(p, [.. pts]);
        g.DrawEllipse(p, 9f, 9f, 6f, 6f);
    }

    public static void Keyboard(Graphics g, Pen p, Brush f)
    {
        using (GraphicsPath kb = Round(2.5f, 5.5f, 19f, 13f, 2.8f))
        {
            g.DrawPath(p, kb);
            // The dots are 2 units wide, shifted 0.1 left. The second row is offset half a key
            // pitch (1.55) from the top row, plus one extra dot on the right. The line below
            // stands for the space bar.
            foreach (float x in new[] { 6.3f, 9.4f, 12.5f, 15.6f }) g.FillEllipse(f, x - 0.1f, 8.6f, 2f, 2f);
            foreach (float x in new[] { 7.8f, 10.9f, 14f }) g.FillEllipse(f, x - 0.1f, 11.6f, 2f, 2f);
            g.FillEllipse(f, 17.1f, 11.6f, 2f, 2f);
            g.DrawLine(p, 8.5f, 15.4f, 15.5f, 15.4f);
        }
    }

    public static void Power(Graphics g, Pen p, Brush f)
    {
        // The ring is centered at (12, 12.5). It starts at -50° and sweeps 280° clockwise to 230°,
        // leaving an 80° gap centered on the top for the stem.
        g.DrawArc(p, 4.5f, 5f, 15f, 15f, -50f, 280f);
        g.DrawLine(p, 12, 3f, 12, 11f);
    }

    // AI features: one large outlined sparkle plus two small filled ones.
    private static void Sparkle(Graphics g, Pen p, Brush f, float cx, float cy, float r, bool filled)
    {
        // The four tips lie on the axes at distance r, in order top, right, bottom, left.
        PointF[] pts =
        [
            new(cx, cy - r), new(cx + r, cy), new(cx, cy + r), new(cx - r, cy),
        ];
        using GraphicsPath path = new();
        for (int i = 0; i < 4; i++)
        {
            PointF a = pts[i], b = pts[(i + 1) % 4];
            // Both control points sit at 0.12 of the sum of the two tips' offsets, so each side
            // bows inward toward the center. For cx 10, cy 13.5, r 8, the top and right tips give
            // (0, −8) + (8, 0) → (0.96, −0.96), so c = (10.96, 12.54).
            PointF c = new(cx + (a.X - cx + b.X - cx) * 0.12f, cy + (a.Y - cy + b.Y - cy) * 0.12f);
            path.AddBezier(a, c, c, b);
        }
        path.CloseFigure();
        if (filled)
            g.FillPath(f, path);
        else
            g.DrawPath(p, path);
    }

    public static void Sparkles(Graphics g, Pen p, Brush f)
    {
        // The large outlined sparkle spans x 2–18 and y 5.5–21.5. The two small filled ones sit at
        // the upper and lower right.
        Sparkle(g, p, f, 10f, 13.5f, 8f, filled: false);
        Sparkle(g, p, f, 18.6f, 5.4f, 3.6f, filled: true);
        Sparkle(g, p, f, 19f, 18.4f, 2.6f, filled: true);
    }

    public static void Video(Graphics g, Pen p, Brush f)
    {
        using GraphicsPath body = Round(2.5f, 6f, 13.5f, 12f, 3f);
        g.DrawPath(p, body);
        // The lens side is a six-point polygon flaring from the body's right edge to a taller end
        // at x 21.5.
        g.DrawPolygon(p, P(16f, 10.6f, 20.4f, 7.9f, 21.5f, 8.6f, 21.5f, 15.4f, 20.4f, 16.1f, 16f, 13.4f));
    }

    public static void Clock(Graphics g, Pen p, Brush f)
    {
        g.DrawEllipse(p, 3.5f, 3.5f, 17f, 17f);
        // The hands run from near the top down to the center, then out toward the lower right.
        g.DrawLines(p, P(12f, 7.5f, 12f, 12f, 15.2f, 14f));
    }

    public static void Update(Graphics g, Pen p, Brush f)
    {
        g.DrawEllipse(p, 3, 3, 18, 18);
        // The arrow's shaft ends at 16 under the chevron tip at 16.2, inside a circle of radius 9.
        g.DrawLine(p, 12, 7.5f, 12f, 16f);
        g.DrawLines(p, P(8.4f, 12.6f, 12f, 16.2f, 15.6f, 12.6f));
    }
}
