using System.Drawing.Text;
using System.Windows.Forms;
using LiteShot.Overlay;
using static LiteShot.Tests.TestSupport;

namespace LiteShot.Tests;

/// <summary>
/// Overlay jobs that run through several parts at once: text typed in place and styled from the
/// ribbon's keys, hiding personal info found by OCR, and blurring faces. Each runs on a real
/// overlay (no tray app) over a picture made here, fed keys and clicks as the window receives
/// them; the scans finish on worker threads, so the tests pump messages until their results land.
/// The settings the overlay changes and the settings file it saves are put back afterwards.
/// </summary>
public class OverlayJobsTests : IDisposable
{

    readonly SettingsFileBackup settingsFile = new();
    readonly (int, Dictionary<string, float>?, bool, bool, bool) saved;
    readonly (string, bool, bool, string, string, List<string>) savedText;

    public OverlayJobsTests()
    {
        var s = AppSettings.Current;
        saved = (s.AnnotationColor, s.ToolSizes == null ? null : new(s.ToolSizes), s.ShowMagnifier, s.ButtonLabels, s.HidePersonalInfo);
        savedText = (s.TextFamily, s.TextBold, s.TextItalic, s.TextAlign, s.TextLook, s.RedactKeywords);
        s.ShowMagnifier = false;
        s.ButtonLabels = false;
        s.HidePersonalInfo = false;
        s.RedactKeywords = [];
    }

    public void Dispose()
    {
        var s = AppSettings.Current;
        (s.AnnotationColor, _, s.ShowMagnifier, s.ButtonLabels, s.HidePersonalInfo) = saved;
        s.ToolSizes = saved.Item2!;
        (s.TextFamily, s.TextBold, s.TextItalic, s.TextAlign, s.TextLook, s.RedactKeywords) = savedText;
        settingsFile.Dispose();
    }

    // --- helpers ------------------------------------------------------------------

    static readonly Rectangle Screen0 = new(Point.Empty, Screen.PrimaryScreen.Bounds.Size);

    static CaptureOverlay Open(Bitmap shot, Rectangle sel) =>
        new(null, shot, new Rectangle(Point.Empty, shot.Size), [], sel);

    static void Click(CaptureOverlay o, Point p)
    {
        Call(o, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
        Call(o, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
    }

    /// <summary>A white picture with one line of black text at (30, y), for OCR to read.</summary>
    static Bitmap Printed(int w, int h, string text, int y)
    {
        var shot = Solid(w, h, Color.White);
        using var g = Graphics.FromImage(shot);
        using var font = new Font(FontFamily.GenericSansSerif, 34, GraphicsUnit.Pixel);
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        g.DrawString(text, font, Brushes.Black, 30, y);
        return shot;
    }

    /// <summary>Typed characters, as the window's KeyPress delivers them.</summary>
    static void Type(CaptureOverlay o, string text)
    {
        foreach (char c in text) Call(o, "OnKeyPress", new KeyPressEventArgs(c));
    }

    // --- J15 text -----------------------------------------------------------------

    [Fact]
    public void Text_TypedInPlace_StyledByTheRibbonKeysAsOneUndoStep_RenderedAndRemembered() => Sta(() =>
    {
        AppSettings.Current.AnnotationColor = Color.Black.ToArgb();
        AppSettings.Current.TextBold = false;
        var sel = new Rectangle(300, 200, 600, 300);
        var at = new Point(400, 300);
        using var o = Open(Solid(Screen0.Width, Screen0.Height, Color.White), sel);
        var shapes = Field<List<Annotation>>(o, "shapes");
        var undo = Field<Stack<List<Annotation>>>(o, "undoStack");

        Assert.True(Press(o, Keys.T));
        Click(o, at);
        Assert.NotNull(Field<TextShape?>(o, "editing"));
        Type(o, "Hix");
        Assert.True(Press(o, Keys.Back));
        Assert.True(Press(o, Keys.Escape));
        var text = Assert.IsType<TextShape>(Assert.Single(shapes));
        Assert.Equal("Hi", text.Text);
        Assert.False(text.Bold);
        Assert.Null(Field<TextShape?>(o, "editing"));
        float size = text.Size;
        Assert.Single(undo);

        // A click on the text reopens it; bold and a size step are one change when it closes.
        Click(o, new Point(at.X + 4, at.Y));
        Assert.Same(text, Field<TextShape?>(o, "editing"));
        Assert.True(Press(o, Keys.Control | Keys.B));
        Assert.True(Press(o, Keys.Control | Keys.OemCloseBrackets));
        Assert.True(Press(o, Keys.Escape));
        Assert.True(text.Bold);
        Assert.Equal(size + 4, text.Size);
        Assert.Equal(2, undo.Count);

        Assert.True(Press(o, Keys.Control | Keys.Z));
        var undone = Assert.IsType<TextShape>(Assert.Single(shapes));
        Assert.Equal(("Hi", false, size), (undone.Text, undone.Bold, undone.Size));
        Assert.True(Press(o, Keys.Control | Keys.Y));
        Assert.True(Assert.IsType<TextShape>(Assert.Single(shapes)).Bold);

        // The copy carries the text's dark pixels where it was typed, and nothing elsewhere.
        using (var img = (Bitmap)Call(o, "RenderSelection")!)
        {
            int dark = 0;
            for (int y = 60; y < 140; y++)
                for (int x = 90; x < 200; x++)
                    if (img.GetPixel(x, y).GetBrightness() < 0.5f) dark++;
            Assert.True(dark > 100, $"{dark} dark pixels where the text is");
            Assert.Equal(Color.White.ToArgb(), img.GetPixel(400, 250).ToArgb());
        }

        // Closing remembers the style; the next overlay's text starts bold.
        Assert.True(Press(o, Keys.Escape));
        Assert.True(Field<bool>(o, "closing"));
        Assert.True(AppSettings.Current.TextBold);
        using var next = Open(Solid(Screen0.Width, Screen0.Height, Color.White), sel);
        Assert.True(Press(next, Keys.T));
        Click(next, at);
        Assert.True(Field<TextShape?>(next, "editing")!.Bold);
    });

    // --- J20 find on screen -------------------------------------------------------

    [Fact]
    public void FindOnScreen_OutlinesTheWordReadInTheSelection_AgainWhenReopened() => Sta(() =>
    {
        using var o = Open(Printed(600, 160, "Please pay the invoice", 50), new Rectangle(0, 0, 600, 160));
        _ = o.Handle;   // the scan's result comes back through BeginInvoke

        Assert.True(Press(o, Keys.Control | Keys.F));
        Field<TextBox>(o, "findBox").Text = "invoice";
        Assert.True(Pump(() => Field<List<RectangleF>>(o, "findHits").Count > 0, 15), "nothing was found");
        var hit = Rectangle.Round(Assert.Single(Field<List<RectangleF>>(o, "findHits")));
        Assert.True(hit.Left > 250 && hit.Top < 70 && hit.Bottom > 75, $"the hit is at {hit}");

        // Closed and opened again over the same selection, the query still in the box finds the
        // word again from the scan already read.
        Assert.True(Press(o, Keys.Escape));
        Assert.Empty(Field<List<RectangleF>>(o, "findHits"));
        Assert.True(Press(o, Keys.Control | Keys.F));
        Assert.Equal(hit, Rectangle.Round(Assert.Single(Field<List<RectangleF>>(o, "findHits"))));
    });

    // --- J21 hide personal info ---------------------------------------------------

    [Fact]
    public void HidePersonalInfo_BlursTheAddressOcrFinds_AndOffRemovesOnlyItsOwnBlurs() => Sta(() =>
    {
        var sel = new Rectangle(0, 0, 700, 200);
        using var o = Open(Printed(700, 200, "Write to jane.doe@example.com", 70), sel);
        _ = o.Handle;   // the scan's result comes back through BeginInvoke
        var shapes = Field<List<Annotation>>(o, "shapes");
        var byHand = new BlurShape { A = new PointF(600, 10), B = new PointF(690, 40), Size = 8 };
        shapes.Add(byHand);
        using var before = (Bitmap)Call(o, "RenderSelection")!;

        Assert.True(Press(o, Keys.H));
        Assert.True(AppSettings.Current.HidePersonalInfo);
        Assert.True(Pump(() => shapes.OfType<BlurShape>().Any(b => b.Auto), 15), "no automatic blur arrived");
        var auto = Assert.Single(shapes.OfType<BlurShape>(), b => b.Auto);
        // Over the address ("jane..." starts past the middle of the line), not over "Write to".
        var area = Rectangle.Round(auto.Rect);
        Assert.True(area.Left > 150 && area.Right > 450 && area.Top < 90 && area.Bottom > 100, $"the blur is at {area}");
        Assert.Equal("Hid 1 personal detail", Field<string?>(o, "flashText"));
        using (var after = (Bitmap)Call(o, "RenderSelection")!)
        {
            Assert.True(Changed(before, after, Rectangle.Intersect(area, sel)) > area.Width * area.Height / 10);
            Assert.Equal(0, Changed(before, after, new Rectangle(30, 70, 100, 40)));
        }

        Assert.True(Press(o, Keys.H));
        Assert.False(AppSettings.Current.HidePersonalInfo);
        Assert.Same(byHand, Assert.Single(shapes));
    });

    // --- J22 blur faces -----------------------------------------------------------

    [Fact]
    public void BlurFaces_PutsAnOvalOverAFaceAndNothingOnAPlainPicture() => Sta(() =>
    {
        var sel = new Rectangle(32, 32, 192, 160);
        var shot = Solid(320, 240, Color.FromArgb(150, 140, 120));
        using (var g = Graphics.FromImage(shot))
        using (var magenta = new SolidBrush(Color.FromArgb(255, 0, 255)))
            g.FillRectangle(magenta, 96, 96, 32, 32);   // on the 32 px grid of the selection's crop too
        using var o = Open(shot, sel);
        using var plain = Open(Solid(320, 240, Color.FromArgb(150, 140, 120)), sel);
        SynchronizationContext.SetSynchronizationContext(new PumpContext());
        var shapes = Field<List<Annotation>>(o, "shapes");

        Assert.True(Press(o, Keys.F));
        Assert.True(Pump(() => !Field<bool>(o, "findingFaces"), 15), "face detection did not finish");
        var oval = Assert.IsType<BlurShape>(Assert.Single(shapes));
        Assert.True(oval.Oval && !oval.Auto);
        Assert.True(Rectangle.Round(oval.Rect).Contains(new Rectangle(96, 96, 32, 32)), $"the oval is at {oval.Rect}");
        Assert.Equal("Blurred 1 face", Field<string?>(o, "flashText"));

        Assert.True(Press(plain, Keys.F));
        Assert.True(Pump(() => !Field<bool>(plain, "findingFaces"), 15), "face detection did not finish");
        Assert.Empty(Field<List<Annotation>>(plain, "shapes"));
        Assert.Equal("No faces found", Field<string?>(plain, "flashText"));
    });
}
