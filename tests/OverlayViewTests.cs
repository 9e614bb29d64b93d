using System.Drawing.Imaging;
using System.Windows.Forms;
using LiteShot.Overlay;
using static LiteShot.Tests.TestSupport;

namespace LiteShot.Tests;

/// <summary>
/// The capture overlay's frame: selecting with the mouse and keys, the layout of the bars beside
/// the selection, painting, closing and a page overlay's scrolling. The overlay (no tray app)
/// covers the primary screen, over a gradient made here whose red is x and green is y. Its members
/// are private, so the tests reach them by name, calling the handlers the window's events call.
/// The settings the overlay saves on closing are put back afterwards.
/// </summary>
public class OverlayViewTests : IDisposable
{

    readonly SettingsFileBackup settingsFile = new();
    readonly (int, Dictionary<string, float>?, bool, bool) saved;

    public OverlayViewTests()
    {
        var s = AppSettings.Current;
        saved = (s.AnnotationColor, s.ToolSizes == null ? null : new(s.ToolSizes), s.ShowMagnifier, s.ButtonLabels);
        s.ShowMagnifier = false;
        s.ButtonLabels = false;
    }

    public void Dispose()
    {
        var s = AppSettings.Current;
        (s.AnnotationColor, s.ToolSizes, s.ShowMagnifier, s.ButtonLabels) = saved;
        settingsFile.Dispose();
    }

    // --- helpers ------------------------------------------------------------------

    static readonly Rectangle Screen0 = new(Point.Empty, Screen.PrimaryScreen.Bounds.Size);

    /// <summary>An overlay over the primary screen (virtual screen at 0,0), so its one monitor is
    /// the canvas.</summary>
    static CaptureOverlay Open(Rectangle? initial, List<Rectangle>? windows = null) =>
        new(null, Gradient(Screen0.Width, Screen0.Height), Screen0, windows ?? [], initial);

    static Rectangle Sel(CaptureOverlay o) => Field<Rectangle>(o, "sel");

    static void Drag(CaptureOverlay o, Point from, Point to)
    {
        Mouse(o, "OnMouseDown", from.X, from.Y);
        Mouse(o, "OnMouseMove", (from.X + to.X) / 2, (from.Y + to.Y) / 2);
        Mouse(o, "OnMouseMove", to.X, to.Y);
        Mouse(o, "OnMouseUp", to.X, to.Y);
    }

    // --- selecting ----------------------------------------------------------------

    [Fact]
    public void DraggingMakesASelectionAndDraggingInsideMovesItWithinTheCanvas() => Sta(() =>
    {
        using var o = Open(null);
        Drag(o, new Point(300, 200), new Point(100, 120));
        Assert.Equal(new Rectangle(100, 120, 200, 80), Sel(o));
        Assert.True(Field<bool>(o, "hasSel"));
        Assert.True(Prop<bool>(o, "ChromeVisible"));

        // Moved by the drag, then stopped at the canvas's top-left.
        Drag(o, new Point(150, 150), new Point(170, 140));
        Assert.Equal(new Rectangle(120, 110, 200, 80), Sel(o));
        Drag(o, new Point(150, 150), new Point(-500, -500));
        Assert.Equal(new Rectangle(0, 0, 200, 80), Sel(o));
    });

    [Fact]
    public void AStillClickAdoptsTheTopmostWindowUnderTheCursor() => Sta(() =>
    {
        // Windows come topmost first; the second lies under the first.
        using var o = Open(null, [new Rectangle(200, 150, 300, 200), new Rectangle(100, 100, 600, 400)]);
        Mouse(o, "OnMouseMove", 250, 180, MouseButtons.None);
        Assert.Equal(new Rectangle(200, 150, 300, 200), Field<Rectangle?>(o, "hoverWindow"));
        Mouse(o, "OnMouseDown", 250, 180);
        Mouse(o, "OnMouseUp", 250, 180);
        Assert.Equal(new Rectangle(200, 150, 300, 200), Sel(o));

        // Without a window under it, a click selects nothing.
        using var bare = Open(null, [new Rectangle(200, 150, 300, 200)]);
        Mouse(bare, "OnMouseMove", 50, 50, MouseButtons.None);
        Mouse(bare, "OnMouseDown", 50, 50);
        Mouse(bare, "OnMouseUp", 50, 50);
        Assert.False(Field<bool>(bare, "hasSel"));
    });

    [Fact]
    public void DraggingAHandleResizesFromThatEdge() => Sta(() =>
    {
        var start = new Rectangle(100, 100, 200, 100);
        using var o = Open(start);
        // The bottom-right corner, then the middle of the left edge past the right one.
        Drag(o, new Point(300, 200), new Point(340, 230));
        Assert.Equal(new Rectangle(100, 100, 240, 130), Sel(o));
        Drag(o, new Point(100, 165), new Point(400, 165));
        Assert.Equal(new Rectangle(340, 100, 60, 130), Sel(o));
    });

    [Fact]
    public void ArrowsMoveShiftArrowsResizeAndCtrlAPicksTheMonitor() => Sta(() =>
    {
        using var o = Open(new Rectangle(100, 100, 200, 100));
        Assert.True(Press(o, Keys.Right));
        Assert.True(Press(o, Keys.Up));
        Assert.Equal(new Rectangle(101, 99, 200, 100), Sel(o));
        Assert.True(Press(o, Keys.Shift | Keys.Right));
        Assert.True(Press(o, Keys.Shift | Keys.Down));
        Assert.Equal(new Rectangle(101, 99, 201, 101), Sel(o));

        Mouse(o, "OnMouseMove", 50, 50, MouseButtons.None);
        Assert.True(Press(o, Keys.Control | Keys.A));
        Assert.Equal(Screen0, Sel(o));
    });

    [Fact]
    public void RightClickBacksOutOneLevelAtATime() => Sta(() =>
    {
        using var o = Open(new Rectangle(100, 100, 200, 100));
        Call(o, "SetTool", Tool.Pen);
        // A stroke in progress is dropped first.
        Mouse(o, "OnMouseDown", 150, 150);
        Mouse(o, "OnMouseMove", 180, 170);
        Mouse(o, "OnMouseDown", 180, 170, MouseButtons.Right);
        Assert.Null(Field<Annotation?>(o, "drawing"));
        Assert.Equal(DragMode.None, Field<DragMode>(o, "drag"));
        Assert.Empty(Field<List<Annotation>>(o, "shapes"));

        // Then the tool, the selection, and at last the overlay.
        Mouse(o, "OnMouseDown", 10, 10, MouseButtons.Right);
        Assert.Equal(Tool.None, Field<Tool>(o, "tool"));
        Mouse(o, "OnMouseDown", 10, 10, MouseButtons.Right);
        Assert.False(Field<bool>(o, "hasSel"));
        Assert.False(Field<bool>(o, "closing"));
        Mouse(o, "OnMouseDown", 10, 10, MouseButtons.Right);
        Assert.True(Field<bool>(o, "closing"));
    });

    [Fact]
    public void SelectionGeometryRules() => Sta(() =>
    {
        using var o = Open(null);
        int w = Screen0.Width, h = Screen0.Height;
        Rectangle FromPoints(int ax, int ay, int bx, int by, bool square) =>
            (Rectangle)Call(o, "RectFromPoints", new Point(ax, ay), new Point(bx, by), square)!;
        Rectangle Resize(Rectangle r, int handle, int dx, int dy) => (Rectangle)Call(o, "ResizeRect", r, handle, dx, dy)!;

        // Normalised; square on the larger side towards b; kept on the canvas, square at an edge.
        Assert.Equal(new Rectangle(40, 100, 60, 30), FromPoints(100, 100, 40, 130, false));
        Assert.Equal(new Rectangle(40, 100, 60, 60), FromPoints(100, 100, 40, 130, true));
        Assert.Equal(new Rectangle(0, 0, 10, 10), FromPoints(10, 10, -50, -5, false));
        Assert.Equal(new Rectangle(0, 10, 10, 10), FromPoints(10, 10, -50, 80, true));

        // Shifted inside with its size kept.
        Assert.Equal(new Rectangle(w - 100, 0, 100, 60), (Rectangle)Call(o, "ClampInside", new Rectangle(w - 50, -20, 100, 60))!);

        // Handles: a corner dragged past the opposite edge flips; an edge onto its opposite
        // leaves 1 px; nothing leaves the canvas.
        var r = new Rectangle(100, 100, 200, 100);
        Assert.Equal(new Rectangle(50, 100, 50, 100), Resize(r, 2, -250, 0));
        Assert.Equal(new Rectangle(100, 200, 200, 1), Resize(r, 4, 0, 100));
        Assert.Equal(new Rectangle(0, 0, 300, 200), Resize(r, 0, -500, -500));
        Assert.Equal(new Rectangle(100, 100, w - 100, h - 100), Resize(r, 2, 5000, 5000));

        // Handle hits: corners, then the middles of the edges; nothing in between.
        Call(o, "SelectAll");
        Assert.Equal(Screen0, Sel(o));
        Assert.Equal(2, (int)Call(o, "HitHandle", new Point(w - 3, h - 2))!);
        Assert.Equal(7, (int)Call(o, "HitHandle", new Point(2, h / 2))!);
        Assert.Equal(-1, (int)Call(o, "HitHandle", new Point(w / 4, 0))!);
    });

    // --- layout and painting -----------------------------------------------------------

    [Fact]
    public void BarsSitOutsideTheSelectionWhereThereIsRoomElseInside() => Sta(() =>
    {
        int w = Screen0.Width, h = Screen0.Height;
        using var o = Open(new Rectangle(300, 150, 700, 300));
        var tools = Field<Toolbar>(o, "tools");
        var actions = Field<Toolbar>(o, "actions");
        // No DPI from Windows here: scale 1, the bars at their logical size.
        Assert.Equal(1f, Field<float>(o, "S"));
        Assert.Equal(tools.Measure(1), tools.Bounds.Size);

        // Room everywhere: tools right of the selection, top-aligned; actions below it,
        // right-aligned.
        Assert.True(tools.Bounds.Left > 1000 && tools.Bounds.Top == 150, $"tools at {tools.Bounds}");
        Assert.True(actions.Bounds.Top > 450 && actions.Bounds.Right == 1000, $"actions at {actions.Bounds}");

        // Against the right and bottom edges: tools to the left, actions above.
        var corner = new Rectangle(w - 400, h - 300, 400, 300);
        typeof(CaptureOverlay).GetField("sel", Any)!.SetValue(o, corner);
        Call(o, "UpdateView", false);
        Assert.True(tools.Bounds.Right < corner.Left, $"tools at {tools.Bounds}");
        Assert.True(actions.Bounds.Bottom < corner.Top, $"actions at {actions.Bounds}");

        // Too narrow to right-align the actions under it without reaching the tools, and in the
        // lower half with captions on: the bars and the text ribbon (up at once on T) keep apart.
        var textBar = Field<Toolbar>(o, "textBar");
        Call(o, "HandleShortcut", Keys.T);
        foreach (var (small, labels) in new[] { (new Rectangle(200, 300, 201, 201), false), (new Rectangle(300, h - 300, 201, 201), true) })
        {
            AppSettings.Current.ButtonLabels = labels;
            typeof(CaptureOverlay).GetField("sel", Any)!.SetValue(o, small);
            Call(o, "UpdateView", false);
            var bars = new[] { tools.Bounds, actions.Bounds, textBar.Bounds };
            Assert.All(bars, b => Assert.True(!b.IsEmpty && Screen0.Contains(Rectangle.Round(b)), $"a bar at {b}"));
            Assert.False(bars[0].IntersectsWith(bars[1]) || bars[0].IntersectsWith(bars[2]) || bars[1].IntersectsWith(bars[2]),
                $"tools at {bars[0]}, actions at {bars[1]}, text at {bars[2]}");
        }
        Call(o, "HandleShortcut", Keys.T);

        // The whole monitor: both inside, apart, and hit where they are.
        Call(o, "SelectAll");
        Assert.True(Screen0.Contains(Rectangle.Round(tools.Bounds)) && Screen0.Contains(Rectangle.Round(actions.Bounds)));
        Assert.False(tools.Bounds.IntersectsWith(actions.Bounds));
        var pen = tools.Buttons.First();
        Assert.Same(pen, Call(o, "HitButton", Point.Round(new PointF(pen.Bounds.X + 5, pen.Bounds.Y + 5))));
        Assert.True((bool)Call(o, "OnChrome", Point.Round(actions.Bounds.Location + new SizeF(1, 1)))!);
    });

    static Bitmap Paint(CaptureOverlay o)
    {
        var canvas = new Bitmap(Screen0.Width, Screen0.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(canvas))
            Call(o, "OnPaint", new PaintEventArgs(g, Screen0));
        return canvas;
    }

    [Fact]
    public void PaintingDimsOutsideTheSelectionAndDrawsTheBarsOnlyWhenSettled() => Sta(() =>
    {
        using var o = Open(new Rectangle(200, 150, 300, 200));
        using var canvas = Paint(o);

        // Inside: the capture as it was. Outside: darkened to about 55%.
        Assert.Equal(Source(300, 250), canvas.GetPixel(300, 250).ToArgb());
        Color source = Color.FromArgb(Source(100, 60)), dimmed = canvas.GetPixel(100, 60);
        Assert.InRange(dimmed.R, source.R * 0.5, source.R * 0.6);
        Assert.InRange(dimmed.B, source.B * 0.5, source.B * 0.6);
        // The frame is light over the selection's edge.
        Assert.True(Enumerable.Range(149, 3).Max(y => canvas.GetPixel(350, y).GetBrightness()) > 0.8f);

        // While the selection is being dragged the bars are not painted.
        typeof(CaptureOverlay).GetField("drag", Any)!.SetValue(o, DragMode.MoveSelection);
        using var dragging = Paint(o);
        var tools = Rectangle.Round(Field<Toolbar>(o, "tools").Bounds);
        int changed = 0, total = 0;
        for (int y = tools.Top + 2; y < tools.Bottom - 2; y += 3)
            for (int x = tools.Left + 2; x < tools.Right - 2; x += 3, total++)
                if (canvas.GetPixel(x, y) != dragging.GetPixel(x, y)) changed++;
        Assert.True(changed > total * 0.95, $"{changed} of {total} pixels of the tool bar are painted");
        Assert.Equal(dimmed, dragging.GetPixel(100, 60));
        Assert.Equal(canvas.GetPixel(tools.Right + 30, tools.Top + 10), dragging.GetPixel(tools.Right + 30, tools.Top + 10));
    });

    [Fact]
    public void ToolbarRemeasuresCaptionsAfterAGroupIsRemoved()
    {
        ToolButton Button(string name) => new() { Tip = name, OnClick = () => { } };
        using var font = new Font(FontFamily.GenericSansSerif, 12, GraphicsUnit.Pixel);
        var bar = new Toolbar(vertical: false) { LabelFont = font }
            .Group(Button("Scrolling capture"))
            .Group(Button("Up"), Button("Print"));
        bar.Layout(PointF.Empty, 1);
        bar.Groups.RemoveAt(0);
        bar.Layout(PointF.Empty, 1);

        var fresh = new Toolbar(vertical: false) { LabelFont = font }.Group(Button("Up"), Button("Print"));
        fresh.Layout(PointF.Empty, 1);
        Assert.Equal(fresh.Bounds, bar.Bounds);
        Assert.Equal(fresh.Buttons.Select(b => b.Bounds), bar.Buttons.Select(b => b.Bounds));
    }

    // --- lifecycle and pages ------------------------------------------------------------

    [Fact]
    public void ClosingRemembersColourAndSizesAndReleasesTheCapture() => Sta(() =>
    {
        var o = Open(new Rectangle(100, 100, 200, 100));
        var shot = Field<Bitmap>(o, "shot");
        typeof(CaptureOverlay).GetField("color", Any)!.SetValue(o, Color.FromArgb(255, 1, 2, 3));
        Field<Dictionary<Tool, float>>(o, "sizes")[Tool.Pen] = 6;
        o.Show();
        Application.DoEvents();
        Call(o, "CloseOverlay");
        Application.DoEvents();

        Assert.True(o.IsDisposed);
        Assert.Equal(Color.FromArgb(255, 1, 2, 3).ToArgb(), AppSettings.Current.AnnotationColor);
        Assert.Equal(6f, AppSettings.Current.ToolSizes["Pen"]);
        Assert.Throws<ArgumentException>(() => shot.Width);
    });

    [Fact]
    public void APageScrollsWithTheWheelAndMouseRowsFollowTheScroll() => Sta(() =>
    {
        var area = new Rectangle(100, 100, 400, 300);
        using var backdrop = Gradient(Screen0.Width, Screen0.Height);
        using var o = CaptureOverlay.ForPage(null, Gradient(400, 1300), area, backdrop, Screen0, null);
        Assert.Equal(Screen0.Height + 1000, Field<Rectangle>(o, "client").Height);

        // One notch towards the user scrolls 100 rows down; the monitors move with it.
        var wheel = new object?[] { Message.Create(IntPtr.Zero, 0x20A, (IntPtr)(-120 << 16), IntPtr.Zero) };
        Call(o, "WndProc", wheel);
        Assert.Equal(100, Field<int>(o, "scrollY"));
        Assert.Equal(100, Field<Rectangle[]>(o, "monitors")[0].Y);

        // A mouse message's client row becomes a canvas row.
        var move = new object?[] { Message.Create(IntPtr.Zero, 0x200, IntPtr.Zero, (IntPtr)(50 << 16 | 20)) };
        Assert.False((bool)Call(o, "ScrollMessage", move)!);
        long lp = (long)((Message)move[0]!).LParam;
        Assert.Equal((20, 150), ((int)(lp & 0xFFFF), (int)(lp >> 16)));
    });
}
