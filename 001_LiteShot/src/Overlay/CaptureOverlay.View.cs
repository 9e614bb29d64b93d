/*
 * The capture overlay's frame: its state, construction and closing, the geometry of monitors and
 * the selection, the layout of the bars around the selection, repaint bookkeeping and painting.
 * Everything is kept in canvas coordinates: the captured bitmap `shot` at 1:1, whose origin is the
 * virtual screen's top-left, and which a page overlay makes taller by scrollMax. Only painting and
 * invalidation subtract scrollY. UpdateView is the one place that lays the chrome out again; the
 * last painted rectangles of the frame, magnifier, flash and tooltip are kept so that only what
 * changed is repainted.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using LiteShot.Core;

namespace LiteShot.Overlay;

internal sealed partial class CaptureOverlay
{
    // --- state ----------------------------------------------------------------

    /// <summary>
    /// The brightness outside the selection: OnPaint darkens the capture by this factor there, and
    /// the glass's dim copy is made with the same factor so ToneAt reads what is painted.
    /// </summary>
    private const float dim = 0.55f;

    private readonly TrayApp? host;
    private readonly Bitmap shot;               // owned: disposed when the overlay closes
    private readonly Rectangle virt;            // the virtual screen the capture covers
    private readonly Rectangle client;          // the canvas: shot's size
    private readonly GlassMaterial glass;
    private readonly List<Rectangle> windows;   // top-level windows, topmost first, canvas coordinates

    /// <summary>Monitor bounds on the canvas; a page overlay shifts them by scrollY.</summary>
    private Rectangle[] monitors;
    /// <summary>The unscrolled monitor bounds of a page overlay (ForPage fills them).</summary>
    private Rectangle[] screenMonitors = [];

    // Full-page overlays
    private Rectangle? page;
    private int scrollY, scrollMax, pageMonitor;
    private bool pickForScrolling;

    // Selection and mouse
    private Rectangle sel, selAtStart, prevSel;
    private bool hasSel, prevHasSel;
    private Point mouse, lastMouse, dragStart;
    private bool mouseInside, dragMoved;
    private DragMode drag;
    private int resizeHandle;
    private Rectangle? hoverWindow;

    // Tools and shapes
    private Tool tool;
    private Color color;
    /// <summary>Logical px per tool (every tool but None); multiplied by S when drawn.</summary>
    private readonly Dictionary<Tool, float> sizes = new();
    private readonly List<Annotation> shapes = new();
    private Annotation? drawing, selectedShape, movingShape;
    private bool straightStroke;
    private readonly Stack<List<Annotation>> undoStack = new(), redoStack = new();
    private List<Annotation>? editSnapshot, dragSnapshot;
    private object? coalesceTarget;
    private DateTime lastCoalescedUndo;

    // Text editing and the remembered text style
    private TextShape? editing;
    private bool editIsNew;
    private string? editSignature;
    private int caret;
    private bool caretOn;
    private string textFamily = "Segoe UI Semibold";
    private bool textBold, textItalic;
    private TextAlign textAlign;
    private TextLook textLook;

    // Bars and buttons
    private readonly Toolbar tools, actions, textBar;
    private ToolButton hidePersonalButton = null!, blurFacesButton = null!, colorButton = null!, findButton = null!;
    private ToolButton scrollButton = null!, shareButton = null!, aiEditButton = null!, aiVideoButton = null!;
    private ToolButton? textColorButton, hoverButton, pressedButton, paletteAnchor;
    private float hoverAnim = 1f;
    private bool tooltipVisible;

    // Palette
    private bool paletteOpen;
    private RectangleF paletteRect;
    private int paletteHover = -1;

    // Find on screen
    private bool findOpen, findRelated;
    private TextBox? findBox;
    private Font? findFont;
    private List<RectangleF> findHits = new();
    private int findIndex, findHover = -1;
    private RectangleF findRect, findFieldRect;
    private readonly RectangleF[] findButtons = new RectangleF[3];
    private Task<List<List<OcrWord>>>? findScan;
    private Rectangle findScanArea;
    private string findLayoutKey = "";

    // Personal info and faces
    private Task<List<Redaction>>? privacyScan;
    private bool privacyApplied, findingFaces;

    // Scale and fonts
    private float S = 1f;
    private Font smallFont = null!, labelFont = null!;

    // Flash, lifecycle and repaint bookkeeping
    private string? flashText;
    private Point flashAnchor;
    private bool closing;
    private Rectangle lastFrame, lastMag, lastFlash, lastTip, lastBrush;

    private readonly System.Windows.Forms.Timer tooltipTimer = new() { Interval = 500 };
    private readonly System.Windows.Forms.Timer animTimer = new() { Interval = 16 };
    private readonly System.Windows.Forms.Timer caretTimer = new() { Interval = 500 };
    private readonly System.Windows.Forms.Timer flashTimer = new() { Interval = 1100 };

    // --- construction and lifecycle -------------------------------------------

    /// <param name="virt">The virtual screen, in screen coordinates; the overlay covers it.</param>
    /// <param name="windows">Window bounds in screen coordinates, topmost first.</param>
    /// <param name="initial">A selection to start with, in screen coordinates.</param>
    public CaptureOverlay(TrayApp? host, Bitmap shot, Rectangle virt, List<Rectangle> windows, Rectangle? initial)
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;
        Bounds = virt;
        TopMost = true;
        ShowInTaskbar = false;
        DoubleBuffered = true;

        this.host = host;
        this.virt = virt;
        this.shot = shot;
        client = new Rectangle(Point.Empty, shot.Size);
        // Everything below is moved from screen to canvas coordinates.
        Size offset = new(virt.Location);
        monitors = Screen.AllScreens.Select(s => new Rectangle(s.Bounds.Location - offset, s.Bounds.Size)).ToArray();
        this.windows = windows.Select(w => new Rectangle(w.Location - offset, w.Size)).ToList();
        if (initial is { } start)
        {
            sel = Rectangle.Intersect(new Rectangle(start.Location - offset, start.Size), client);
            hasSel = !sel.IsEmpty;
        }
        mouse = Cursor.Position - offset;

        glass = new GlassMaterial(shot, dim);

        AppSettings settings = AppSettings.Current;
        color = Color.FromArgb(settings.AnnotationColor);
        foreach (Tool t in Enum.GetValues(typeof(Tool)))
        {
            if (t == Tool.None) continue;
            sizes[t] = settings.ToolSizes != null && settings.ToolSizes.TryGetValue(t.ToString(), out float size)
                ? size : SizePresets(t)[2];
        }
        LoadTextDefaults(settings);

        tools = BuildToolsBar();
        actions = BuildActionsBar();
        textBar = BuildTextBar();

        // Ticks that arrive once the overlay is closing do nothing.
        tooltipTimer.Tick += (_, _) =>
        {
            tooltipTimer.Stop();
            if (closing) return;
            tooltipVisible = true;
            UpdateView();
        };
        animTimer.Tick += (_, _) => { if (!closing) AnimateHover(); };
        caretTimer.Tick += (_, _) =>
        {
            if (closing) return;
            caretOn = !caretOn;
            InvalidateCaret();
        };
        flashTimer.Tick += (_, _) =>
        {
            flashTimer.Stop();
            if (closing) return;
            flashText = null;
            UpdateView();
        };

        UpdateScale(true);
    }
}
