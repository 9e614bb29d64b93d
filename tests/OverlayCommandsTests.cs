using System.Windows.Forms;
using LiteShot.Overlay;
using static LiteShot.Tests.TestSupport;

namespace LiteShot.Tests;

/// <summary>
/// The capture overlay's commands, run on a real overlay (no tray app) over a gradient made here:
/// each pixel's red is its x, green its y, so a crop shows where it came from. The overlay's
/// members are private, so the tests reach them by name. Settings the tests change, and the
/// settings file the overlay saves, are put back afterwards.
/// </summary>
public class OverlayCommandsTests : IDisposable
{
    static readonly Rectangle Sel = new(40, 30, 200, 150);

    readonly SettingsFileBackup settingsFile = new();
    readonly string folder = Path.Combine(Path.GetTempPath(), "liteshot-overlay-" + Guid.NewGuid().ToString("N"));
    readonly (string, bool, bool, string, List<string>, List<string>, int, Dictionary<string, float>) saved;

    public OverlayCommandsTests()
    {
        var s = AppSettings.Current;
        saved = (s.SaveFolder, s.AutoSaveCopies, s.AskWhereToSave, s.ImageFormat, s.AiEditPrompts, s.AiVideoPrompts,
                 s.AnnotationColor, new Dictionary<string, float>(s.ToolSizes ?? new()));
        Directory.CreateDirectory(folder);
        s.SaveFolder = folder;
        s.ImageFormat = "png";
        s.AutoSaveCopies = false;
    }

    public void Dispose()
    {
        var s = AppSettings.Current;
        (s.SaveFolder, s.AutoSaveCopies, s.AskWhereToSave, s.ImageFormat, s.AiEditPrompts, s.AiVideoPrompts,
         s.AnnotationColor, s.ToolSizes) = saved;
        settingsFile.Dispose();
        Directory.Delete(folder, true);
    }

    // --- helpers ------------------------------------------------------------------

    static CaptureOverlay Open(Rectangle? initial) =>
        new(null, Gradient(320, 240), new Rectangle(0, 0, 320, 240), [], initial);

    static bool Key(CaptureOverlay o, Keys k) => (bool)Call(o, "HandleShortcut", k)!;

    // --- tests --------------------------------------------------------------------

    [Fact]
    public void HandleShortcut_RoutesToolKeysUndoRedoDeleteAndEscape() => Sta(() =>
    {
        using (var bare = Open(null))
        {
            // Tool keys act on a selection; without one they pass on, but S starts a scrolling
            // capture of the window under the cursor (here it says it needs the tray app).
            Assert.False(Key(bare, Keys.P));
            Assert.Equal(Tool.None, Field<Tool>(bare, "tool"));
            Assert.True(Key(bare, Keys.S));
            Assert.Equal("Scrolling capture needs the tray app", Field<string?>(bare, "flashText"));
        }

        using var o = Open(Sel);
        var shapes = Field<List<Annotation>>(o, "shapes");
        Assert.True(Key(o, Keys.R));
        Assert.Equal(Tool.Rect, Field<Tool>(o, "tool"));
        Mouse(o, "OnMouseDown", 60, 50);
        Mouse(o, "OnMouseMove", 120, 100);
        Mouse(o, "OnMouseUp", 120, 100);
        Assert.IsType<RectShape>(Assert.Single(shapes));

        Assert.True(Key(o, Keys.Control | Keys.Z));
        Assert.Empty(shapes);
        Assert.True(Key(o, Keys.Control | Keys.Y));
        var rect = Assert.Single(shapes);

        // The same key again leaves no tool, so a click on the outline selects the shape.
        Assert.True(Key(o, Keys.R));
        Assert.Equal(Tool.None, Field<Tool>(o, "tool"));
        Mouse(o, "OnMouseDown", 60, 75);
        Mouse(o, "OnMouseUp", 60, 75);
        Assert.Same(rect, Field<Annotation?>(o, "selectedShape"));
        Assert.True(Key(o, Keys.Delete));
        Assert.Empty(shapes);
        Assert.True(Key(o, Keys.Control | Keys.Z));
        Assert.Single(shapes);

        Assert.True(Key(o, Keys.Escape));
        Assert.True(Field<bool>(o, "closing"));
    });

    [Fact]
    public void RenderSelection_IsTheCropWithTheShapesAndNoChrome() => Sta(() =>
    {
        using var o = Open(Sel);
        Field<List<Annotation>>(o, "shapes").Add(new RectShape
        {
            A = new PointF(60, 50), B = new PointF(120, 100), Color = Color.FromArgb(255, 0, 0), Size = 4
        });
        using var img = (Bitmap)Call(o, "RenderSelection")!;

        Assert.Equal(Sel.Size, img.Size);
        // Corners (where the frame and handles are painted on screen), inside and beside the
        // rectangle: the capture as it was.
        foreach (var (x, y) in new[] { (0, 0), (199, 0), (0, 149), (199, 149), (100, 75), (40, 40) })
            Assert.Equal(Source(x + Sel.X, y + Sel.Y), img.GetPixel(x, y).ToArgb());
        var edge = img.GetPixel(60 - Sel.X, 75 - Sel.Y);
        Assert.True(edge.R > 200 && edge.G < 60 && edge.B < 60, $"the rectangle's edge is {edge}");
    });

    [Fact]
    public void DoCopy_PutsTheSelectionOnTheClipboardAndAutoSavesIt() => Sta(() =>
    {
        AppSettings.Current.AutoSaveCopies = true;
        using var o = Open(Sel);
        Call(o, "DoCopy");
        Assert.True(Field<bool>(o, "closing"));

        var png = (Stream)Clipboard.GetDataObject()!.GetData("PNG")!;
        png.Position = 0;
        using (var copied = new Bitmap(png))
        {
            Assert.Equal(Sel.Size, copied.Size);
            Assert.Equal(Source(Sel.X, Sel.Y), copied.GetPixel(0, 0).ToArgb());
        }
        using var file = new Bitmap(Assert.Single(Directory.GetFiles(folder)));
        Assert.Equal(Sel.Size, file.Size);
    });

    [Fact]
    public void DoSave_WritesTheSelectionToTheFolderAndCloses_AFailedSaveIsToldAndKeepsItOpen() => Sta(() =>
    {
        AppSettings.Current.AskWhereToSave = false;
        using var o = Open(Sel);
        // A folder under a file can't be made: the overlay says why and stays.
        string blocker = Path.Combine(folder, "file");
        File.WriteAllText(blocker, "");
        AppSettings.Current.SaveFolder = Path.Combine(blocker, "shots");
        Call(o, "DoSave");
        Assert.False(Field<bool>(o, "closing"));
        Assert.NotNull(Field<string?>(o, "flashText"));
        File.Delete(blocker);
        AppSettings.Current.SaveFolder = folder;

        Call(o, "DoSave");
        Assert.True(Field<bool>(o, "closing"));
        string path = Assert.Single(Directory.GetFiles(folder));
        Assert.EndsWith(".png", path);
        using var file = new Bitmap(path);
        Assert.Equal(Sel.Size, file.Size);
        Assert.Equal(Source(Sel.X + 199, Sel.Y + 149), file.GetPixel(199, 149).ToArgb());
    });

    [Fact]
    public void SizeModel_FivePresetsInRangeTextStepsByFourAndEveryShapeHasATool()
    {
        foreach (Tool t in Enum.GetValues(typeof(Tool)))
        {
            if (t == Tool.None) continue;
            var presets = (float[])Call(null, "SizePresets", t)!;
            var (min, max, _) = ((float, float, float))Call(null, "SizeRange", t)!;
            Assert.Equal(5, presets.Length);
            Assert.Equal(presets.OrderBy(p => p).Distinct(), presets);
            Assert.All(presets, p => Assert.InRange(p, min, max));
        }
        Assert.Equal((12f, 128f, 4f), ((float, float, float))Call(null, "SizeRange", Tool.Text)!);

        // ToolOf keys the sizes table, which has no None.
        Annotation[] every =
        [
            new StrokeShape(), new LineShape(), new ArrowShape(), new RectShape(), new EllipseShape(), new TextShape(),
            new CounterShape(), new PixelateShape(), new BlurBrushShape(),
        ];
        Assert.All(every, a => Assert.NotEqual(Tool.None, (Tool)Call(null, "ToolOf", a)!));
        Assert.Equal(Tool.Marker, (Tool)Call(null, "ToolOf", new StrokeShape { Highlighter = true })!);
        Assert.Equal(Tool.Pixelate, (Tool)Call(null, "ToolOf", new BlurShape { Auto = true })!);
    }

    [Fact]
    public void AiPrompt_SuggestsTwoRecentThenDefaults_RunPutsThePromptFirstOnceAndKeepsEight_VideoRunsEmpty() => Sta(() =>
    {
        var s = AppSettings.Current;
        s.AiEditPrompts = Enumerable.Range(1, 8).Select(i => "prompt " + i).ToList();
        s.AiEditPrompts[4] = "make it blue";
        s.AiVideoPrompts = new();
        using var o = Open(Sel);
        Call(o, "OpenAiPrompt", AiKind.Edit);
        var box = Field<TextBox>(o, "aiBox");
        Assert.Equal(new[] { "prompt 1", "prompt 2" }.Concat(AiService.EditSuggestions), Prop<List<string>>(o, "AiRecent"));
        Assert.Equal(8, Field<RectangleF[]>(o, "aiRows").Length);

        // An edit needs words.
        box.Text = "   ";
        Assert.True((bool)Call(o, "HandleAiKey", Keys.Enter)!);
        Assert.Null(Field<string?>(o, "flashText"));
        Assert.Equal("prompt 1", s.AiEditPrompts[0]);

        box.Text = "  Make it BLUE ";
        Call(o, "HandleAiKey", Keys.Enter);
        Assert.Equal(new[] { "Make it BLUE", "prompt 1", "prompt 2", "prompt 3", "prompt 4", "prompt 6", "prompt 7", "prompt 8" },
            s.AiEditPrompts);
        // Without the tray app the run stops at the flash.
        Assert.Equal("AI needs the tray app", Field<string?>(o, "flashText"));

        box.Text = "brand new";
        Call(o, "HandleAiKey", Keys.Enter);
        Assert.Equal(8, s.AiEditPrompts.Count);
        Assert.Equal(new[] { "brand new", "Make it BLUE" }, s.AiEditPrompts.Take(2));
        Assert.DoesNotContain("prompt 8", s.AiEditPrompts);

        // A first video: the defaults are suggested, and an empty box runs with the default prompt.
        Call(o, "CloseAiPrompt");
        Call(o, "OpenAiPrompt", AiKind.Video);
        Assert.Equal(AiService.VideoSuggestions, Prop<List<string>>(o, "AiRecent"));
        typeof(CaptureOverlay).GetField("flashText", Any)!.SetValue(o, null);
        box.Text = "";
        Call(o, "HandleAiKey", Keys.Enter);
        Assert.Equal("AI needs the tray app", Field<string?>(o, "flashText"));
        Assert.Empty(s.AiVideoPrompts);
    });
}
