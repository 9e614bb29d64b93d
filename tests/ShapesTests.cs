/*
 * Checks the overlay's annotation shapes by drawing each onto a copy of a synthetic bitmap and
 * sampling pixels, and also tests their hit testing, cloning and degenerate-click rules. Render
 * mirrors how shapes paint: Draw gets a Graphics on a copy together with the untouched source, so
 * blur and pixelate read original pixels. Later sections test TextFinder and PersonalInfo over
 * word boxes built by Lines, FaceFinder over flat-colour images, and the redaction helpers
 * NameFinder.Cover and PersonalInfo.BlurFor. Solid and Changed come from TestSupport.
 */
using System.Drawing.Imaging;
using LiteShot.Overlay;
using static LiteShot.Tests.TestSupport;

namespace LiteShot.Tests;

public class ShapesTests
{
    /// <summary>Vertical stripes 4 px wide, black and white, so any smoothing shows.</summary>
    static Bitmap Stripes(int w, int h)
    {
        // A 32bpp ARGB bitmap gives exact channel values for GetPixel comparisons.
        var b = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                b.SetPixel(x, y, x / 4 % 2 == 0 ? Color.Black : Color.White);
        return b;
    }

    /// <summary>
    /// Cloning with an explicit format gives an independent 32bpp copy, so drawing on it leaves the
    /// source as it was.
    /// </summary>
    static Bitmap Copy(Bitmap b) => b.Clone(new Rectangle(Point.Empty, b.Size), PixelFormat.Format32bppArgb);

    /// <summary>Draws the shape onto a copy of the source, reading the untouched source, as the overlay does.</summary>
    static Bitmap Render(Annotation shape, Bitmap source)
    {
        var target = Copy(source);
        using var g = Graphics.FromImage(target);
        shape.Draw(g, source);
        return target;
    }

    /// <summary>
    /// Colours are compared by packed ARGB because Color equality also compares names, so Color.Red
    /// would not equal the same red read back from a bitmap.
    /// </summary>
    static bool Same(Color a, Color b) => a.ToArgb() == b.ToArgb();

    /// <summary>
    /// Counts the pixels that differ between two same-sized bitmaps outside keep;
    /// Rectangle.Contains excludes the right and bottom edges.
    /// </summary>
    static int ChangedOutside(Bitmap a, Bitmap b, Rectangle keep)
    {
        int n = 0;
        for (int y = 0; y < a.Height; y++)
            for (int x = 0; x < a.Width; x++)
                if (!keep.Contains(x, y) && !Same(a.GetPixel(x, y), b.GetPixel(x, y))) n++;
        return n;
    }

    [Fact]
    public void TwoPointShapes_StrokeLineArrowRectAndEllipse()
    {
        using var white = Solid(100, 100, Color.White);

        // A 6-px red line along y = 50 covers the centre pixel, while the pixel 10 px above stays
        // white.
        using (var line = Render(new LineShape { A = new Point(10, 50), B = new Point(90, 50), Size = 6, Color = Color.Red }, white))
        {
            Assert.True(Same(Color.Red, line.GetPixel(50, 50)));
            Assert.True(Same(Color.White, line.GetPixel(50, 40)));
        }
        // The shaft is 4 px wide, so (80,54), 4 px off the axis, is red only because the head is
        // there, while the same offset at x 30 on the shaft stays white.
        using (var arrow = Render(new ArrowShape { A = new Point(10, 50), B = new Point(90, 50), Size = 4, Color = Color.Red }, white))
        {
            // The filled head is wider than the shaft near the tip.
            Assert.True(Same(Color.Red, arrow.GetPixel(86, 50)));
            Assert.True(Same(Color.Red, arrow.GetPixel(80, 54)));
            Assert.True(Same(Color.White, arrow.GetPixel(30, 54)));
        }
        // A and B are given bottom-right first, yet the rectangle still spans 20–80 by 20–70. The
        // samples fall on the top edge, the left edge and the white inside.
        using (var rect = Render(new RectShape { A = new Point(80, 70), B = new Point(20, 20), Size = 4, Color = Color.Red }, white))
        {
            Assert.True(Same(Color.Red, rect.GetPixel(50, 20)));
            Assert.True(Same(Color.Red, rect.GetPixel(20, 45)));
            Assert.True(Same(Color.White, rect.GetPixel(50, 45)));
        }
        // The box is 10–90 by 10–70, centred at (50,40); the top and left of the outline are red,
        // the centre is white, and (12,12) lies in the box's corner outside the curve.
        using (var ellipse = Render(new EllipseShape { A = new Point(10, 10), B = new Point(90, 70), Size = 4, Color = Color.Red }, white))
        {
            Assert.True(Same(Color.Red, ellipse.GetPixel(50, 10)));
            Assert.True(Same(Color.Red, ellipse.GetPixel(10, 40)));
            Assert.True(Same(Color.White, ellipse.GetPixel(50, 40)));
            Assert.True(Same(Color.White, ellipse.GetPixel(12, 12)));
        }
    }

    [Fact]
    public void Pixelate_FillsEachBlockWithItsMean_InsideTheBoxOnly()
    {
        // Red rises 4 per column and green 4 per row, so every 8×8 block has a different mean.
        using var source = new Bitmap(64, 64, PixelFormat.Format32bppArgb);
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
                source.SetPixel(x, y, Color.FromArgb(x * 4, y * 4, 128));
        var box = new Rectangle(16, 16, 32, 32);
        // Pixelating from (16,16) to (48,48) with Size 8 gives a 4×4 grid of 8-px blocks.
        using var target = Render(new PixelateShape { A = new Point(16, 16), B = new Point(48, 48), Size = 8 }, source);

        // Each block's expected R and G are the integer means of the source block; for example,
        // columns 16–23 hold R values 64 to 92 in steps of 4, so the mean is 78.
        for (int by = box.Top; by < box.Bottom; by += 8)
            for (int bx = box.Left; bx < box.Right; bx += 8)
            {
                int r = 0, gr = 0;
                for (int y = by; y < by + 8; y++)
                    for (int x = bx; x < bx + 8; x++) { r += source.GetPixel(x, y).R; gr += source.GetPixel(x, y).G; }
                for (int y = by; y < by + 8; y++)
                    for (int x = bx; x < bx + 8; x++)
                        Assert.Equal((r / 64, gr / 64), (target.GetPixel(x, y).R, target.GetPixel(x, y).G));
            }
        // Outside the box, every pixel matches the source exactly.
        Assert.Equal(0, ChangedOutside(source, target, box));
    }

    [Fact]
    public void Blur_ChangesItsRectOnly_KeepsItsPatch_AndFollowsAMove()
    {
        using var source = Stripes(120, 110);
        // Corners given as (90,70) and then (30,30) make the 60×40 rectangle at (30,30).
        var shape = new BlurShape { A = new Point(90, 70), B = new Point(30, 30), Size = 20 };
        var rect = new Rectangle(30, 30, 60, 40);

        using var first = Render(shape, source);
        // More than half of the rectangle's 2400 pixels must change.
        Assert.True(Changed(source, first, rect) > rect.Width * rect.Height / 2);
        // The mask's soft rim reaches a few pixels out; nothing beyond it changes.
        Assert.Equal(0, ChangedOutside(source, first, Rectangle.Inflate(rect, 4, 4)));

        // The render is random every time, so an identical second paint means the patch was kept.
        using (var again = Render(shape, source))
            Assert.Equal(0, Changed(first, again, new Rectangle(Point.Empty, source.Size)));

        // Moving down 30 puts the rectangle at y 60–100. The band at 75–95 must mostly change, and
        // y 20–50 must match the source again, which shows the kept patch moved with the shape.
        shape.Move(0, 30);
        using var moved = Render(shape, source);
        Assert.True(Changed(source, moved, new Rectangle(30, 75, 60, 20)) > 60 * 20 / 2);
        Assert.Equal(0, Changed(source, moved, new Rectangle(30, 20, 60, 30)));
    }

    [Fact]
    public void OvalBlur_LeavesTheBoxCornersAlone()
    {
        using var source = Stripes(120, 100);
        // Oval blurs the ellipse inside the 80×60 box. The 6×6 square at the box origin lies
        // outside that ellipse and must stay unchanged, while more than 200 of the 400 centre
        // pixels must change.
        using var target = Render(new BlurShape { A = new Point(20, 20), B = new Point(100, 80), Oval = true, Size = 20 }, source);
        Assert.Equal(0, Changed(source, target, new Rectangle(20, 20, 6, 6)));
        Assert.True(Changed(source, target, new Rectangle(50, 40, 20, 20)) > 200);
    }

    [Fact]
    public void Stroke_PenIsOpaque_HighlighterIsTranslucentWithoutDarkeningItsOverlaps_AndOnePointIsADot()
    {
        using var white = Solid(100, 60, Color.White);
        var blue = Color.FromArgb(0, 0, 255);

        // The pen paints the exact colour over white.
        using (var pen = Render(new StrokeShape { Points = { new(10, 30), new(90, 30) }, Size = 8, Color = blue }, white))
            Assert.True(Same(blue, pen.GetPixel(50, 30)));

        // The highlighter over white keeps blue at 255 but leaves red between 100 and 200, a
        // partly transparent mix.
        using var once = Render(new StrokeShape { Points = { new(10, 30), new(90, 30) }, Size = 8, Color = blue, Highlighter = true }, white);
        var ink = once.GetPixel(50, 30);
        Assert.InRange((int)ink.R, 100, 200);
        Assert.Equal(255, ink.B);

        // Back over the same ground within one stroke: still one layer of ink.
        using (var twice = Render(new StrokeShape { Points = { new(10, 30), new(90, 30), new(10, 31) }, Size = 8, Color = blue, Highlighter = true }, white))
            Assert.InRange(twice.GetPixel(50, 30).R, ink.R - 3, ink.R + 3);

        // A single point with Size 10 makes a dot whose centre has the colour and which does not
        // reach 10 px below.
        using (var dot = Render(new StrokeShape { Points = { new(50, 30) }, Size = 10, Color = blue }, white))
        {
            Assert.True(Same(blue, dot.GetPixel(50, 30)));
            Assert.True(Same(Color.White, dot.GetPixel(50, 40)));
        }
    }

    [Fact]
    public void BlurBrush_BlursAlongTheStrokeOnly()
    {
        using var source = Stripes(120, 120);
        // The stroke runs right along y = 20 and then down along x = 100. The two changed bands
        // sit on those legs, and the 70×70 box at (10,40) lies inside the stroke's bounds but away
        // from both legs.
        var brush = new BlurBrushShape { Points = { new(10, 20), new(100, 20), new(100, 110) }, Size = 12, Strength = 12 };
        using var target = Render(brush, source);
        Assert.True(Changed(source, target, new Rectangle(20, 16, 70, 8)) > 70 * 8 / 2);
        Assert.True(Changed(source, target, new Rectangle(96, 30, 8, 70)) > 8 * 70 / 2);
        // Inside the stroke's box but away from the stroke.
        Assert.Equal(0, Changed(source, target, new Rectangle(10, 40, 70, 70)));
    }

    [Fact]
    public void Counter_DrawsADiscWithAContrastingNumber()
    {
        using var white = Solid(60, 60, Color.White);
        // A dark red disc expects light digits and a yellow disc expects dark ones; the flag
        // chooses which pixel test the scan applies.
        foreach (var (disc, digits) in new[] { (Color.FromArgb(200, 0, 0), true), (Color.FromArgb(255, 230, 0), false) })
        {
            using var b = Render(new CounterShape { Center = new PointF(30, 30), Size = 40, Number = 7, Color = disc }, white);
            // (14,30), 16 px left of the centre, must show the plain disc colour.
            Assert.True(Same(disc, b.GetPixel(14, 30)));
            bool found = false;
            // The central 16×20 area is scanned for any pixel of the expected digit colour.
            for (int y = 20; y < 40; y++)
                for (int x = 22; x < 38; x++)
                {
                    var c = b.GetPixel(x, y);
                    // White digits on the dark disc, dark digits on the light one.
                    found |= digits ? c.R > 230 && c.G > 230 : c.R < 80 && c.G < 80;
                }
            Assert.True(found);
        }
    }

    [Fact]
    public void Hit_FollowsTheOutlineForStrokes_AndTheInsideForEffects()
    {
        // Hit takes a point and a tolerance. For this 4-px line on y = 0, a point 3 px off hits
        // with tolerance 2, but a point 10 px off misses, and so does one 10 px past the end.
        var line = new LineShape { A = new Point(0, 0), B = new Point(100, 0), Size = 4 };
        Assert.True(line.Hit(new PointF(50, 3), 2));
        Assert.False(line.Hit(new PointF(50, 10), 2));
        Assert.False(line.Hit(new PointF(110, 0), 2));

        // The rectangle is hit near its outline on both sides, at x 1 and x 102, but not in its
        // middle, since only the outline counts.
        var rect = new RectShape { A = new Point(0, 0), B = new Point(100, 100), Size = 2 };
        Assert.True(rect.Hit(new PointF(1, 50), 3));
        Assert.True(rect.Hit(new PointF(102, 50), 3));
        Assert.False(rect.Hit(new PointF(50, 50), 3));

        var ellipse = new EllipseShape { A = new Point(0, 0), B = new Point(100, 50), Size = 2 };
        Assert.True(ellipse.Hit(new PointF(50, 1), 2));
        Assert.True(ellipse.Hit(new PointF(99, 25), 2));
        Assert.False(ellipse.Hit(new PointF(50, 25), 2));

        // Pixelate and blur hit anywhere inside their box, even with zero tolerance, while a point
        // 10 px outside misses with tolerance 5.
        Assert.True(new PixelateShape { A = new Point(0, 0), B = new Point(100, 100), Size = 8 }.Hit(new PointF(50, 50), 0));
        Assert.True(new BlurShape { A = new Point(0, 0), B = new Point(100, 100), Size = 20 }.Hit(new PointF(50, 50), 0));
        Assert.False(new BlurShape { A = new Point(0, 0), B = new Point(100, 100), Size = 20 }.Hit(new PointF(110, 50), 5));

        // (52,25) is 2 px from the downward leg and hits; (25,25) is 25 px from both legs.
        var stroke = new StrokeShape { Points = { new(0, 0), new(50, 0), new(50, 50) }, Size = 4 };
        Assert.True(stroke.Hit(new PointF(52, 25), 1));
        Assert.False(stroke.Hit(new PointF(25, 25), 1));

        // (58,50), 8 px from the centre of a size-20 counter, hits, while (65,50), 15 px away,
        // misses even with tolerance 2.
        var counter = new CounterShape { Center = new PointF(50, 50), Size = 20 };
        Assert.True(counter.Hit(new PointF(58, 50), 0));
        Assert.False(counter.Hit(new PointF(65, 50), 2));
    }

    [Fact]
    public void Clone_CopiesPointLists_SoMovingOrExtendingTheLiveShapeLeavesTheSnapshot()
    {
        var stroke = new StrokeShape { Points = { new(0, 0), new(10, 0) }, Size = 4 };
        var brush = new BlurBrushShape { Points = { new(0, 0), new(10, 0) }, Size = 4, Strength = 12 };
        var line = new LineShape { A = new Point(0, 0), B = new Point(10, 0) };
        // The snapshots are taken before the live shapes are moved and their point lists changed.
        var snapshot = new Annotation[] { stroke, brush, line }.Select(s => s.Clone()).ToList();

        foreach (var live in new Annotation[] { stroke, brush, line }) live.Move(5, 5);
        stroke.Points.Add(new PointF(20, 20));
        // Replacing the brush's last point in place would show up in the snapshot if Clone shared
        // the list.
        brush.Points[^1] = new PointF(30, 30);

        var s = (StrokeShape)snapshot[0];
        Assert.Equal(new[] { new PointF(0, 0), new PointF(10, 0) }, s.Points);
        Assert.Equal(new[] { new PointF(0, 0), new PointF(10, 0) }, ((BlurBrushShape)snapshot[1]).Points);
        Assert.Equal(new PointF(0, 0), ((LineShape)snapshot[2]).A);
        // Strength is copied along with the points.
        Assert.Equal(12, ((BlurBrushShape)snapshot[1]).Strength);
        // The live stroke did move, so the unchanged snapshot cannot come from Move doing nothing.
        Assert.Equal(new PointF(5, 5), stroke.Points[0]);
    }

    [Fact]
    public void IsDegenerate_ClicksWithoutADragAddNothing_ButCountersAlwaysDo()
    {
        // A 2×1 rectangle counts as a click without a drag, but 20×1 is enough to keep it, and a
        // vertical line of length 10 also counts.
        Assert.True(new RectShape { A = new Point(10, 10), B = new Point(12, 11) }.IsDegenerate);
        Assert.False(new RectShape { A = new Point(10, 10), B = new Point(30, 11) }.IsDegenerate);
        Assert.False(new LineShape { A = new Point(10, 10), B = new Point(10, 20) }.IsDegenerate);
        // One-point strokes and blur brushes are degenerate; a counter with only a centre is not.
        Assert.True(new StrokeShape { Points = { new(1, 1) } }.IsDegenerate);
        Assert.False(new StrokeShape { Points = { new(1, 1), new(5, 1) } }.IsDegenerate);
        Assert.True(new BlurBrushShape { Points = { new(1, 1) } }.IsDegenerate);
        Assert.False(new CounterShape { Center = new PointF(1, 1) }.IsDegenerate);
    }

    // --- find text -------------------------------------------------------------------------

    static List<List<OcrWord>> Lines(params string[] lines)
    {
        // Each word gets a box 10 px per character, 20 px high, one line every 30 px.
        var result = new List<List<OcrWord>>();
        for (int i = 0; i < lines.Length; i++)
        {
            var words = new List<OcrWord>();
            float x = 0;
            foreach (var w in lines[i].Split(' '))
            {
                words.Add(new OcrWord(w, new RectangleF(x, i * 30, w.Length * 10, 20)));
                x += w.Length * 10 + 10;
            }
            result.Add(words);
        }
        return result;
    }

    [Fact]
    public void Find_UnitesTheWordsOfEachMatch_IgnoringCaseAndExtraSpaces()
    {
        var lines = Lines("Invoice number 42 due", "see INVOICE NUMBER below", "nothing here");
        // The query is trimmed and its inner whitespace collapsed. On the first line the match
        // unites "Invoice" (0–70) and "number" (80–140) into 0–140; on the second it runs from x
        // 40 to 180.
        var hits = TextFinder.Find(lines, "  invoice \t number ");
        Assert.Equal(new[] { RectangleF.FromLTRB(0, 0, 140, 20), RectangleF.FromLTRB(40, 30, 180, 50) }, hits);

        // Part of one word gives that word; two occurrences in a line give two hits, in order.
        Assert.Equal(new[] { new RectangleF(0, 0, 70, 20), new RectangleF(40, 30, 70, 20) }, TextFinder.Find(lines, "voic"));
        Assert.Equal(2, TextFinder.Find(Lines("ab ab"), "ab").Count);
        // A query of only whitespace matches nothing, and so does a phrase whose last word
        // differs.
        Assert.Empty(TextFinder.Find(lines, "   "));
        Assert.Empty(TextFinder.Find(lines, "number 43"));
    }

    [Fact]
    public void FindRelated_FallsBackToWordsOfRelatedMeaning()
    {
        var lines = Lines("my car and truck", "a banana split");
        // Two words on the first line are hit as related to the query: the one at x 30 (30 wide)
        // and the one at x 110 (50 wide).
        var hits = TextFinder.FindRelated(lines, "vehicle");
        Assert.Equal(new[] { new RectangleF(30, 0, 30, 20), new RectangleF(110, 0, 50, 20) }, hits);
        // A catch-all word gives no context, so nothing.
        Assert.Empty(TextFinder.FindRelated(lines, "thing"));
    }

    // --- faces -----------------------------------------------------------------------------

    [Fact]
    public async Task FaceFinder_ReturnsInflatedFacesClippedToTheImage()
    {
        // The image is a flat colour with two 32-px magenta squares, one at the corner and one at
        // (128,96); each is expected back as a face.
        using var image = Solid(320, 256, Color.FromArgb(150, 140, 120));
        using (var g = Graphics.FromImage(image))
        using (var magenta = new SolidBrush(Color.FromArgb(255, 0, 255)))
        {
            g.FillRectangle(magenta, 128, 96, 32, 32);
            g.FillRectangle(magenta, 0, 0, 32, 32);
        }
        // Sorting by X puts the corner square first.
        var faces = (await FaceFinder.FindAsync(image)).OrderBy(f => f.X).ToList();
        Assert.Equal(2, faces.Count);
        // Clipped at the corner, not reaching past the image.
        Assert.Equal(Point.Empty, faces[0].Location);
        // Widening would push the corner box to negative coordinates; after clipping it starts at
        // 0 and stays between 32 and 40 wide.
        Assert.True(faces[0].Width > 32 && faces[0].Width < 40);
        // Widened by about a tenth on every side.
        Assert.True(faces[1].Contains(new Rectangle(127, 95, 34, 34)), faces[1].ToString());
        // A tenth of 32 is 3.2 px per side, about 38 in total, so the box holds the square grown
        // by 1 and stays under 48.
        Assert.True(faces[1].Width < 48 && faces[1].Height < 48, faces[1].ToString());
    }

    // --- personal info ---------------------------------------------------------------------

    [Fact]
    public void PersonalInfo_FindInLine_CoversPatternsKeywordsAndNames()
    {
        // FindInLine returns (first word index, word count) pairs over the split words; the phone
        // number spans the four words from index 4.
        var spans = PersonalInfo.FindInLine(
            "Mail jane.doe@example.com or call +1 555 123 4567 about Project Falcon".Split(' '),
            ["project falcon", "x"]);
        Assert.Contains((1, 1), spans);          // e-mail
        Assert.Contains((4, 4), spans);          // phone, country code included
        Assert.Contains((9, 2), spans);          // keyword across two words, any case

        // The hyphenated number is a single word, at index 1.
        Assert.Contains((1, 1), PersonalInfo.FindInLine("SSN 123-45-6789".Split(' '), []));
        // A card number must pass Luhn.
        Assert.Contains((1, 4), PersonalInfo.FindInLine("card 4111 1111 1111 1111 exp".Split(' '), []));
        // The same digits with the last one changed fail the Luhn checksum, so no span covers
        // them.
        Assert.DoesNotContain((1, 4), PersonalInfo.FindInLine("card 4111 1111 1111 1112 exp".Split(' '), []));
        // A one-letter keyword is ignored; names come along with the patterns.
        Assert.Empty(PersonalInfo.FindInLine("x marks the spot".Split(' '), ["x"]));
        // With no keywords given, a span covering the two words after the greeting is still
        // reported.
        Assert.Contains((1, 2), PersonalInfo.FindInLine("Dear John Smith, thanks".Split(' '), []));
    }

    [Fact]
    public void NameFinder_Cover_PadsTheWordsAndClipsToTheImage()
    {
        var line = Lines("hello Jane Doe")[0];
        // Jane at x 60..100, Doe at 110..140, 20 high: padded by 4.4 on each side, cut at the top.
        Assert.Equal(new Rectangle(56, 0, 89, 25), NameFinder.Cover(line, 1, 2, new Size(200, 100)));
        // With an image only 120 px wide, the right side is cut at 120, which leaves a width of 64
        // from x 56.
        Assert.Equal(new Rectangle(56, 0, 64, 25), NameFinder.Cover(line, 1, 2, new Size(120, 100)));
        // Almost wholly outside: nothing.
        Assert.True(NameFinder.Cover(line, 1, 2, new Size(58, 100)).IsEmpty);
    }

    [Fact]
    public void PersonalInfo_BlurFor_TextIsARectSizedToItsHeight_FaceIsAnOval()
    {
        // A text redaction keeps its rectangle as a square-cornered blur marked Auto, and its blur
        // size follows the height: 8 for 25 px and 3 for 6 px.
        var text = PersonalInfo.BlurFor(new Redaction(new Rectangle(10, 20, 100, 25), false));
        Assert.Equal(new RectangleF(10, 20, 100, 25), text.Rect);
        Assert.False(text.Oval);
        Assert.True(text.Auto);
        Assert.Equal(8f, text.Size);
        Assert.Equal(3f, PersonalInfo.BlurFor(new Redaction(new Rectangle(0, 0, 40, 6), false)).Size);

        // A face redaction becomes an oval Auto blur of size 20 over the same 50×60 rectangle.
        var face = PersonalInfo.BlurFor(new Redaction(new Rectangle(10, 20, 50, 60), true));
        Assert.True(face.Oval && face.Auto);
        Assert.Equal(20f, face.Size);
        Assert.Equal(new RectangleF(10, 20, 50, 60), face.Rect);
    }
}
