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
    /// <summary>The painted chrome, one rectangle per panel, grown by the shadows.</summary>
    private Rectangle[] lastChrome = [];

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

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // A page overlay gets `page` after the constructor, so what reads it starts here.
        StartPrivacyScan();
        // The flash anchor may have been moved since the flash was laid out (LongFlash).
        UpdateView(true);
        Activate();
        Focus();
    }

    /// <summary>Remembers colour, sizes and text style, then closes; runs once.</summary>
    private void CloseOverlay()
    {
        if (closing) return;
        CommitText();
        HideTooltip();
        AppSettings settings = AppSettings.Current;
        settings.AnnotationColor = color.ToArgb();
        settings.ToolSizes = sizes.ToDictionary(p => p.Key.ToString(), p => p.Value);
        SaveTextDefaults(settings);
        settings.Save();
        closing = true;
        Close();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        closing = true;
        base.OnFormClosed(e);
        tooltipTimer.Dispose();
        animTimer.Dispose();
        caretTimer.Dispose();
        flashTimer.Dispose();
        shot.Dispose();
        glass.Dispose();
        smallFont.Dispose();
        labelFont.Dispose();
        findFont?.Dispose();
    }

    // --- geometry ---------------------------------------------------------------

    private static PointF Center(RectangleF r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);

    /// <summary>Logical pixels to device pixels at the current scale.</summary>
    private int Px(float v) => (int)MathF.Round(v * S);

    /// <summary>The monitor holding p, else the nearest one.</summary>
    private Rectangle MonitorAt(PointF p)
    {
        int i = MonitorIndexAt(p);
        return i < monitors.Length ? monitors[i] : client;
    }

    private int MonitorIndexAt(PointF p)
    {
        int best = monitors.Length;
        float bestDistance = float.MaxValue;
        for (int i = 0; i < monitors.Length; i++)
        {
            Rectangle m = monitors[i];
            if (((RectangleF)m).Contains(p)) return i;
            // The squared distance from p to the monitor's edge.
            float dx = Math.Max(0, Math.Max(m.Left - p.X, p.X - m.Right));
            float dy = Math.Max(0, Math.Max(m.Top - p.Y, p.Y - m.Bottom));
            float distance = dx * dx + dy * dy;
            if (distance < bestDistance) { bestDistance = distance; best = i; }
        }
        return best;
    }

    /// <summary>
    /// S is the scale of the monitor under the selection's centre, or under the mouse without a
    /// selection: its DPI over 96, 1 where Windows can't say.
    /// </summary>
    private void UpdateScale(bool force)
    {
        PointF at = hasSel ? Center(sel) : mouse;
        float scale = 1f;
        if (Native.IsWindows)
        {
            try
            {
                // Canvas to screen: add the virtual screen's origin and take off the scroll.
                Native.POINT pt = new() { x = (int)at.X + virt.X, y = (int)at.Y + virt.Y - scrollY };
                IntPtr monitor = Native.MonitorFromPoint(pt, Native.MONITOR_DEFAULTTONEAREST);
                if (Native.GetDpiForMonitor(monitor, Native.MDT_EFFECTIVE_DPI, out uint dpi, out _) == 0 && dpi > 0)
                    scale = dpi / 96f;
            }
            catch (DllNotFoundException) { }          // before Windows 8.1 there is no shcore
            catch (EntryPointNotFoundException) { }
        }
        if (!force && scale == S) return;
        S = scale;
        smallFont?.Dispose();
        labelFont?.Dispose();
        smallFont = Ui.MakeFont(12.5f * S);
        labelFont = Ui.MakeFont(11.5f * S);
        findLayoutKey = "";
        Invalidate();
        UpdateView(true);
    }

    /// <summary>The box from a to b, a square on the larger side towards b with square set, kept on
    /// the canvas.</summary>
    private Rectangle RectFromPoints(Point a, Point b, bool square)
    {
        if (square)
        {
            int dx = b.X - a.X, dy = b.Y - a.Y;
            // The side is the larger drag, cut to the room left on the canvas so the box stays
            // square at an edge.
            int side = Math.Max(Math.Abs(dx), Math.Abs(dy));
            side = Math.Min(side, dx < 0 ? a.X - client.Left : client.Right - a.X);
            side = Math.Min(side, dy < 0 ? a.Y - client.Top : client.Bottom - a.Y);
            b = new Point(a.X + (dx < 0 ? -side : side), a.Y + (dy < 0 ? -side : side));
        }
        Rectangle r = Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        return Rectangle.Intersect(r, client);
    }

    /// <summary>r shifted inside the canvas, its size kept.</summary>
    private Rectangle ClampInside(Rectangle r) => new(
        Math.Max(client.Left, Math.Min(r.X, client.Right - r.Width)),
        Math.Max(client.Top, Math.Min(r.Y, client.Bottom - r.Height)),
        r.Width, r.Height);

    /// <summary>Handles 0 to 3 are the corners clockwise from the top-left, 4 to 7 the middles of
    /// the top, right, bottom and left edges.</summary>
    private static Point[] HandlePoints(Rectangle r)
    {
        int cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
        return [new(r.Left, r.Top), new(r.Right, r.Top), new(r.Right, r.Bottom), new(r.Left, r.Bottom),
                new(cx, r.Top), new(r.Right, cy), new(cx, r.Bottom), new(r.Left, cy)];
    }

    /// <summary>The handle under p, -1 for none; corners win where handles overlap.</summary>
    private int HitHandle(Point p)
    {
        if (!hasSel) return -1;
        int grab = Px(8);
        Point[] handles = HandlePoints(sel);
        for (int i = 0; i < handles.Length; i++)
            if (Math.Abs(p.X - handles[i].X) <= grab && Math.Abs(p.Y - handles[i].Y) <= grab) return i;
        return -1;
    }

    private static Cursor HandleCursor(int handle) => handle switch
    {
        0 or 2 => Cursors.SizeNWSE,
        1 or 3 => Cursors.SizeNESW,
        4 or 6 => Cursors.SizeNS,
        _ => Cursors.SizeWE,
    };

    /// <summary>start with the edges the handle holds moved by dx, dy; an edge dragged past the
    /// opposite one flips the box. At least 1 px, kept on the canvas.</summary>
    private Rectangle ResizeRect(Rectangle start, int handle, int dx, int dy)
    {
        int l = start.Left, t = start.Top, r = start.Right, b = start.Bottom;
        if (handle is 0 or 3 or 7) l += dx;
        if (handle is 1 or 2 or 5) r += dx;
        if (handle is 0 or 1 or 4) t += dy;
        if (handle is 2 or 3 or 6) b += dy;
        Rectangle box = Rectangle.Intersect(
            Rectangle.FromLTRB(Math.Min(l, r), Math.Min(t, b), Math.Max(l, r), Math.Max(t, b)), client);
        return ClampInside(new Rectangle(box.X, box.Y, Math.Max(1, box.Width), Math.Max(1, box.Height)));
    }

    /// <summary>Ctrl+A: the whole monitor under the mouse.</summary>
    private void SelectAll()
    {
        sel = Rectangle.Intersect(MonitorAt(mouse), client);
        hasSel = true;
        UpdateScale(false);
        UpdateView(true);
    }

    /// <summary>Without a selection, the topmost window under the mouse; windows come topmost
    /// first.</summary>
    private void UpdateHoverWindow()
    {
        hoverWindow = null;
        if (hasSel) return;
        foreach (Rectangle w in windows)
        {
            if (!w.Contains(mouse)) continue;
            hoverWindow = Rectangle.Intersect(w, client);
            return;
        }
    }

    // --- invalidation and layout ------------------------------------------------

    /// <summary>Repaints r (canvas coordinates) grown by pad, rounded outward.</summary>
    private void InvalidateRect(RectangleF r, int pad = 0)
    {
        if (r.IsEmpty) return;
        Rectangle box = Ui.Outer(r, pad);
        box.Offset(0, -scrollY);
        Invalidate(box);
    }

    private void InvalidateShape(RectangleF before, RectangleF after) =>
        InvalidateRect(RectangleF.Union(before, after), Px(8));

    private void InvalidateCaret()
    {
        if (editing == null) return;
        PointF at = editing.CaretPoint(caret);
        InvalidateRect(new RectangleF(at.X, at.Y, 1, editing.LineHeight), Px(4));
    }

    private void InvalidateGroupOf(ToolButton b)
    {
        ToolGroup? group = tools.GroupOf(b) ?? actions.GroupOf(b) ?? textBar.GroupOf(b);
        if (group != null) InvalidateRect(group.Bounds, 2);
    }

    /// <summary>The chrome shows only around a settled selection.</summary>
    private bool ChromeVisible =>
        hasSel && drag is not (DragMode.NewSelection or DragMode.MoveSelection or DragMode.Resize)
        && !pickForScrolling && !closing;

    /// <summary>
    /// Lays the bars and panels out around the selection and repaints what moved: the frame,
    /// magnifier, flash and tooltip where they differ from what was painted, and the chrome when
    /// it moved or when forced.
    /// </summary>
    private void UpdateView(bool force = false)
    {
        // Once closing, the fonts may be gone and nothing is painted again.
        if (closing) return;
        // The same Font object every time, so the bars' cached cells hold.
        Font? captions = AppSettings.Current.ButtonLabels ? labelFont : null;
        tools.LabelFont = actions.LabelFont = textBar.LabelFont = captions;
        if (hasSel)
        {
            LayoutTools();
            LayoutActions();
            if (TextBarVisible) LayoutTextBar();
            foreach (ToolGroup group in tools.Groups.Concat(actions.Groups).Concat(textBar.Groups))
                group.Tone = glass.ToneAt(group.Bounds, sel);
            // These read the bars' bounds laid out above.
            if (paletteOpen) LayoutPalette();
            if (findOpen) LayoutFind();
            if (aiMode.HasValue) LayoutAi();
        }

        Rectangle[] chrome = ChromeRects();
        if (force || !chrome.SequenceEqual(lastChrome))
        {
            foreach (Rectangle r in lastChrome) InvalidateRect(r);
            foreach (Rectangle r in chrome) InvalidateRect(r);
            lastChrome = chrome;
        }
        Swap(ref lastFrame, FrameRect());
        Swap(ref lastMag, ShowMagnifier ? Ui.Outer(MagRect(), Px(18)) : Rectangle.Empty);
        Swap(ref lastFlash, flashText != null ? Ui.Outer(FlashRect(), Px(18)) : Rectangle.Empty);
        Swap(ref lastTip, TipRect() is { } tip ? Ui.Outer(tip, Px(18)) : Rectangle.Empty);
    }

    /// <summary>Repaints the old and the new place of something that moved.</summary>
    private void Swap(ref Rectangle last, Rectangle now)
    {
        if (now == last) return;
        InvalidateRect(last);
        InvalidateRect(now);
        last = now;
    }

    private Rectangle[] ChromeRects()
    {
        if (!ChromeVisible) return [];
        List<RectangleF> panels = [tools.Bounds, actions.Bounds];
        if (TextBarVisible) panels.Add(textBar.Bounds);
        if (paletteOpen) panels.Add(paletteRect);
        if (FindVisible) panels.Add(findRect);
        if (AiOpen) panels.Add(aiRect);
        return panels.Select(r => Ui.Outer(r, Px(18))).ToArray();
    }

    /// <summary>The selection with its frame, handles and size label, or the hovered window's
    /// outline.</summary>
    private Rectangle FrameRect()
    {
        if (hasSel) return Rectangle.Union(Ui.Outer(sel, Px(8)), Ui.Outer(SizeLabelRect(), 2));
        return hoverWindow is { } w ? Ui.Outer(w, Px(4)) : Rectangle.Empty;
    }

    /// <summary>Vertical, outside the selection's right edge, else its left, else inside;
    /// top-aligned.</summary>
    private void LayoutTools()
    {
        Rectangle screen = MonitorAt(Center(sel));
        SizeF size = tools.Measure(S);
        float gap = 10 * S;
        float x = sel.Right + gap;
        if (x + size.Width > screen.Right - 4) x = sel.Left - gap - size.Width;
        if (x < screen.Left + 4) x = sel.Right - gap - size.Width;
        x = Math.Clamp(x, screen.Left + 4, Math.Max(screen.Left + 4, screen.Right - size.Width - 4));
        float y = Math.Clamp(sel.Top, screen.Top + 4, Math.Max(screen.Top + 4, screen.Bottom - size.Height - 4));
        tools.Anchor = sel;
        tools.Layout(new PointF(MathF.Round(x), MathF.Round(y)), S);
    }

    /// <summary>Horizontal, below the selection, else above, else inside its bottom edge;
    /// right-aligned.</summary>
    private void LayoutActions()
    {
        Rectangle screen = MonitorAt(Center(sel));
        SizeF size = actions.Measure(S);
        float gap = 10 * S;
        float x = sel.Right - size.Width;
        float y = sel.Bottom + gap;
        if (y + size.Height > screen.Bottom - 4) y = sel.Top - gap - size.Height;
        if (y < screen.Top + 4) y = sel.Bottom - gap - size.Height;
        PointF at = KeepClear(new PointF(x, y), size, screen, gap, tools.Bounds);
        actions.Anchor = sel;
        actions.Layout(new PointF(MathF.Round(at.X), MathF.Round(at.Y)), S);
    }

    /// <summary>
    /// A bar's place kept on the screen and a gap clear of the other bars: where it is, else
    /// beside one of them at the same height, else above or below one of them at the same x;
    /// where it is when none of those is clear.
    /// </summary>
    private static PointF KeepClear(PointF at, SizeF size, Rectangle screen, float gap, params RectangleF[] others)
    {
        PointF OnScreen(float x, float y) => new(
            Math.Clamp(x, screen.Left + 4, Math.Max(screen.Left + 4, screen.Right - size.Width - 4)),
            Math.Clamp(y, screen.Top + 4, Math.Max(screen.Top + 4, screen.Bottom - size.Height - 4)));
        PointF home = OnScreen(at.X, at.Y);
        IEnumerable<PointF> places = others.SelectMany(o => new[]
        {
            OnScreen(o.Left - gap - size.Width, at.Y), OnScreen(o.Right + gap, at.Y),
            OnScreen(at.X, o.Bottom + gap), OnScreen(at.X, o.Top - gap - size.Height),
        }).Prepend(home);
        foreach (PointF p in places)
            if (!others.Any(o => RectangleF.Inflate(o, gap, gap).IntersectsWith(new RectangleF(p, size)))) return p;
        return home;
    }

    /// <summary>Inside the bars (their gaps too) or an open panel; never while the chrome is
    /// hidden.</summary>
    private bool OnChrome(Point p)
    {
        if (!ChromeVisible) return false;
        return tools.Bounds.Contains(p) || actions.Bounds.Contains(p)
            || (TextBarVisible && textBar.Bounds.Contains(p))
            || (paletteOpen && paletteRect.Contains(p))
            || (FindVisible && findRect.Contains(p))
            || (AiOpen && aiRect.Contains(p));
    }

    private ToolButton? HitButton(Point p)
    {
        if (!ChromeVisible) return null;
        return (TextBarVisible ? textBar.HitTest(p) : null) ?? tools.HitTest(p) ?? actions.HitTest(p);
    }

    // --- painting ---------------------------------------------------------------

    // Everything is painted in OnPaint, over the whole capture.
    protected override void OnPaintBackground(PaintEventArgs e) { }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.TranslateTransform(0, -scrollY);
        // The area to paint, on the canvas.
        Rectangle clip = e.ClipRectangle;
        clip.Offset(0, scrollY);
        bool Dirty(RectangleF r, int pad = 0) => !r.IsEmpty && Ui.Outer(r, pad).IntersectsWith(clip);

        // (1) The capture 1:1, dimmed outside the selection.
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        Rectangle source = Rectangle.Intersect(clip, client);
        if (!source.IsEmpty) g.DrawImage(shot, source, source, GraphicsUnit.Pixel);
        using (SolidBrush shade = new(Color.FromArgb((int)((1 - dim) * 255), Color.Black)))
        {
            // The bands above, below, left and right of the selection (all of it without one).
            Rectangle lit = hasSel ? Rectangle.Intersect(sel, clip) : Rectangle.Empty;
            if (lit.IsEmpty) g.FillRectangle(shade, clip);
            else
            {
                g.FillRectangle(shade, Rectangle.FromLTRB(clip.Left, clip.Top, clip.Right, lit.Top));
                g.FillRectangle(shade, Rectangle.FromLTRB(clip.Left, lit.Bottom, clip.Right, clip.Bottom));
                g.FillRectangle(shade, Rectangle.FromLTRB(clip.Left, lit.Top, lit.Left, lit.Bottom));
                g.FillRectangle(shade, Rectangle.FromLTRB(lit.Right, lit.Top, clip.Right, lit.Bottom));
            }
        }
        g.InterpolationMode = InterpolationMode.Default;

        // (2) The window a click would select.
        if (!hasSel && hoverWindow is { } window)
        {
            using Pen outline = new(SystemTheme.Accent, Math.Max(2, 2 * S));
            g.DrawRectangle(outline, Rectangle.Inflate(window, -1, -1));
        }

        // (3) Shapes, then the one being drawn, inside the selection.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (hasSel && Dirty(sel, Px(8)))
        {
            GraphicsState state = g.Save();
            g.SetClip(sel, CombineMode.Intersect);
            foreach (Annotation shape in shapes)
                if (Dirty(shape.Bounds, 1)) shape.Draw(g, shot);
            drawing?.Draw(g, shot);
            g.Restore(state);
        }

        // (4) Find matches.
        DrawFindHits(g);

        // (5) The selected shape, the text editor and its caret.
        if (selectedShape != null && !ReferenceEquals(selectedShape, editing)) DrawDashed(g, RectangleF.Inflate(selectedShape.Bounds, 3 * S, 3 * S));
        if (editing != null)
        {
            DrawDashed(g, EditorBox(editing));
            if (caretOn)
            {
                PointF at = editing.CaretPoint(caret);
                using Pen bar = new(editing.Color, Math.Max(1.5f, 2 * S));
                g.DrawLine(bar, at.X, at.Y, at.X, at.Y + editing.LineHeight);
            }
        }

        // (6) The selection frame, its handles and its size.
        if (hasSel && Dirty(FrameRect())) DrawFrame(g);

        // (7) The page's scroll bar.
        DrawScrollBar(g);

        // (8) The bars.
        if (ChromeVisible)
        {
            if (Dirty(tools.Bounds, Px(18))) tools.Draw(g, glass, sel, S, hoverButton, hoverAnim, pressedButton);
            if (Dirty(actions.Bounds, Px(18))) actions.Draw(g, glass, sel, S, hoverButton, hoverAnim, pressedButton);
            if (TextBarVisible && Dirty(textBar.Bounds, Px(18))) textBar.Draw(g, glass, sel, S, hoverButton, hoverAnim, pressedButton);

            // (9) Open panels.
            if (paletteOpen) DrawPalette(g);
            if (FindVisible) DrawFind(g);
            if (AiOpen) DrawAi(g);
        }

        // (10) Tooltip, flash, magnifier and the brush ring on top.
        if (TipRect() is { } tip) DrawTooltip(g, tip);
        if (flashText != null) DrawFlash(g);
        if (ShowMagnifier) DrawMagnifier(g);
        DrawBrushCursor(g);
    }

    /// <summary>A dark line under a white dashed one, seen on any backdrop.</summary>
    private void DrawDashed(Graphics g, RectangleF r)
    {
        using Pen under = new(Color.FromArgb(140, 0, 0, 0), Math.Max(1, 1.2f * S));
        using Pen over = new(Color.White, Math.Max(1, 1.2f * S)) { DashPattern = [4, 3] };
        g.DrawRectangle(under, r.X, r.Y, r.Width, r.Height);
        g.DrawRectangle(over, r.X, r.Y, r.Width, r.Height);
    }

    private void DrawFrame(Graphics g)
    {
        using (Pen under = new(Color.FromArgb(90, 0, 0, 0), Math.Max(1, 3 * S)))
        using (Pen frame = new(Color.White, Math.Max(1, 1.2f * S)))
        {
            g.DrawRectangle(under, sel);
            g.DrawRectangle(frame, sel);
        }
        // The handles, small white discs with a dark edge.
        float d = 8 * S;
        using (SolidBrush fill = new(Color.White))
        using (Pen edge = new(Color.FromArgb(150, 0, 0, 0), Math.Max(1, S)))
        {
            foreach (Point h in HandlePoints(sel))
            {
                RectangleF dot = new(h.X - d / 2, h.Y - d / 2, d, d);
                g.FillEllipse(fill, dot);
                g.DrawEllipse(edge, dot);
            }
        }
        // The size, on a dark pill by the top-left corner.
        RectangleF label = SizeLabelRect();
        using (GraphicsPath pill = Ui.RoundRect(label, label.Height / 2))
        using (SolidBrush back = new(Color.FromArgb(190, 20, 20, 22)))
            g.FillPath(back, pill);
        Ui.DrawTextCentered(g, SizeText, smallFont, Color.White, label);
    }

    private string SizeText => $"{sel.Width} × {sel.Height}";

    /// <summary>Above the selection's top-left corner, or just inside it when there is no room
    /// above.</summary>
    private RectangleF SizeLabelRect()
    {
        SizeF text = Ui.Measure(SizeText, smallFont);
        float w = MathF.Ceiling(text.Width + 16 * S), h = MathF.Ceiling(text.Height + 8 * S);
        float y = sel.Top - 8 * S - h;
        if (y < MonitorAt(Center(sel)).Top + 2) y = sel.Top + 8 * S;
        return new RectangleF(sel.Left, MathF.Round(y), w, h);
    }

    /// <summary>The frame seen while typing: the text's bounds with room around them.</summary>
    private RectangleF EditorBox(TextShape t) => RectangleF.Inflate(t.Bounds, 6 * S, 6 * S);

    /// <summary>On the editor's border, within 4 px either side: a grab that moves the text.</summary>
    private bool OnEditorFrame(TextShape t, Point p)
    {
        RectangleF box = EditorBox(t);
        float w = 4 * S;
        return RectangleF.Inflate(box, w, w).Contains(p) && !RectangleF.Inflate(box, -w, -w).Contains(p);
    }

    // --- flash ------------------------------------------------------------------

    /// <summary>A short message on a glass pill at the top of the selection, or of the monitor
    /// under the mouse.</summary>
    private void ShowFlash(string text)
    {
        // Cleared so that new text at the same place is repainted too.
        InvalidateRect(lastFlash);
        lastFlash = Rectangle.Empty;
        flashText = text;
        if (hasSel) flashAnchor = new Point(sel.X + sel.Width / 2, sel.Top + Px(16));
        else
        {
            Rectangle m = MonitorAt(mouse);
            flashAnchor = new Point(m.X + m.Width / 2, m.Top + Px(24));
        }
        flashTimer.Stop();
        flashTimer.Start();
        UpdateView();
    }

    /// <summary>Centred under flashAnchor, kept inside its monitor.</summary>
    private RectangleF FlashRect()
    {
        SizeF text = Ui.Measure(flashText ?? "", smallFont);
        float w = MathF.Ceiling(text.Width + 32 * S), h = MathF.Ceiling(Math.Max(text.Height + 16 * S, 36 * S));
        Rectangle m = MonitorAt(flashAnchor);
        float x = Math.Clamp(flashAnchor.X - w / 2, m.Left + 4, Math.Max(m.Left + 4, m.Right - w - 4));
        float y = Math.Clamp(flashAnchor.Y, m.Top + 4, Math.Max(m.Top + 4, m.Bottom - h - 4));
        return new RectangleF(MathF.Round(x), MathF.Round(y), w, h);
    }

    private void DrawFlash(Graphics g)
    {
        RectangleF r = FlashRect();
        GlassTone tone = glass.ToneAt(r, hasSel ? sel : Rectangle.Empty);
        glass.Draw(g, r, r.Height / 2, hasSel ? sel : Rectangle.Empty, tone, S, true);
        Ui.DrawTextCentered(g, flashText!, smallFont, tone.Glyph, r);
    }

    // --- tooltip ----------------------------------------------------------------

    private string? TipText => hoverButton == null ? null
        : hoverButton.Shortcut is { Length: > 0 } key ? $"{hoverButton.Tip} · {key}" : hoverButton.Tip;

    /// <summary>Beside the hovered button, on the side of its bar away from the selection.</summary>
    private RectangleF? TipRect()
    {
        if (!tooltipVisible || hoverButton == null || !ChromeVisible) return null;
        ToolButton b = hoverButton;
        Toolbar bar = tools.GroupOf(b) != null ? tools : actions.GroupOf(b) != null ? actions : textBar;
        SizeF text = Ui.Measure(TipText!, smallFont);
        float w = MathF.Ceiling(text.Width + 24 * S), h = MathF.Ceiling(text.Height + 12 * S);
        float gap = 8 * S;
        PointF mid = Center(b.Bounds), middle = Center(sel);
        float x, y;
        if (bar.Vertical)
        {
            x = bar.Bounds.Left + bar.Bounds.Width / 2 >= middle.X ? bar.Bounds.Right + gap : bar.Bounds.Left - gap - w;
            y = mid.Y - h / 2;
        }
        else
        {
            x = mid.X - w / 2;
            y = bar.Bounds.Top + bar.Bounds.Height / 2 >= middle.Y ? bar.Bounds.Bottom + gap : bar.Bounds.Top - gap - h;
        }
        Rectangle m = MonitorAt(mid);
        x = Math.Clamp(x, m.Left + 4, Math.Max(m.Left + 4, m.Right - w - 4));
        y = Math.Clamp(y, m.Top + 4, Math.Max(m.Top + 4, m.Bottom - h - 4));
        return new RectangleF(MathF.Round(x), MathF.Round(y), w, h);
    }

    private void DrawTooltip(Graphics g, RectangleF r)
    {
        ToolButton b = hoverButton!;
        Point mid = Point.Round(Center(b.Bounds));
        GlassTone tone = (tools.GroupAt(mid) ?? actions.GroupAt(mid) ?? textBar.GroupAt(mid))?.Tone ?? glass.ToneAt(r, sel);
        glass.Draw(g, r, r.Height / 2, sel, tone, S, true);
        // The tip in the glyph colour, its shortcut after it in the secondary one.
        string tip = b.Tip;
        string rest = TipText!.Substring(tip.Length);
        SizeF all = Ui.Measure(TipText!, smallFont);
        PointF at = new(r.X + (r.Width - all.Width) / 2, r.Y + (r.Height - all.Height) / 2);
        Ui.DrawText(g, tip, smallFont, tone.Glyph, at);
        if (rest.Length > 0)
            Ui.DrawText(g, rest, smallFont, tone.Secondary, new PointF(at.X + Ui.Measure(tip, smallFont).Width, at.Y));
    }

    // --- magnifier --------------------------------------------------------------

    /// <summary>The pixels under the mouse, zoomed, while a selection is being made (when the
    /// setting is on).</summary>
    private bool ShowMagnifier =>
        AppSettings.Current.ShowMagnifier && mouseInside && !closing && client.Contains(mouse)
        && (!hasSel || drag is DragMode.NewSelection or DragMode.Resize);

    private const int MagCells = 15;   // pixels across the lens

    /// <summary>Beside the cursor, below and to the right, flipped where the monitor ends.</summary>
    private RectangleF MagRect()
    {
        float w = 8 * MagCells * S, h = w + 46 * S, off = 20 * S;
        Rectangle m = MonitorAt(mouse);
        float x = mouse.X + off, y = mouse.Y + off;
        if (x + w > m.Right - 4) x = mouse.X - off - w;
        if (y + h > m.Bottom - 4) y = mouse.Y - off - h;
        return new RectangleF(MathF.Round(x), MathF.Round(y), MathF.Ceiling(w), MathF.Ceiling(h));
    }

    private void DrawMagnifier(Graphics g)
    {
        RectangleF r = MagRect();
        float radius = 10 * S;
        GlassMaterial.DrawShadow(g, r, radius, S);
        using (GraphicsPath panel = Ui.RoundRect(r, radius))
        using (SolidBrush back = new(Color.FromArgb(235, 24, 24, 27)))
            g.FillPath(back, panel);

        // The lens: MagCells pixels each way, centred on the mouse, drawn big and sharp.
        RectangleF lens = new(r.X + 4 * S, r.Y + 4 * S, r.Width - 8 * S, r.Width - 8 * S);
        float cell = lens.Width / MagCells;
        GraphicsState state = g.Save();
        using (GraphicsPath clip = Ui.RoundRect(lens, radius - 4 * S)) g.SetClip(clip, CombineMode.Intersect);
        // Cell by cell, so the pixels stay sharp whatever the scaling filter.
        using (SolidBrush pixel = new(Color.Black))
        {
            g.SmoothingMode = SmoothingMode.None;
            for (int j = 0; j < MagCells; j++)
                for (int i = 0; i < MagCells; i++)
                {
                    int x = mouse.X - MagCells / 2 + i, y = mouse.Y - MagCells / 2 + j;
                    if (!client.Contains(x, y)) continue;
                    pixel.Color = shot.GetPixel(x, y);
                    g.FillRectangle(pixel, lens.X + i * cell, lens.Y + j * cell, cell, cell);
                }
        }
        // The crosshair: the mouse's row and column washed, its pixel boxed.
        float mid = MagCells / 2 * cell;
        using (SolidBrush wash = new(Color.FromArgb(60, SystemTheme.Accent)))
        {
            g.FillRectangle(wash, lens.X, lens.Y + mid, lens.Width, cell);
            g.FillRectangle(wash, lens.X + mid, lens.Y, cell, lens.Height);
        }
        using (Pen box = new(Color.White, Math.Max(1, S))) g.DrawRectangle(box, lens.X + mid, lens.Y + mid, cell, cell);
        g.Restore(state);

        // Under the lens: the screen position, and the colour with a swatch.
        Color c = shot.GetPixel(mouse.X, mouse.Y);
        string hex = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        float line = (r.Bottom - lens.Bottom - 4 * S) / 2;
        Ui.DrawTextCentered(g, $"{mouse.X + virt.X}, {mouse.Y + virt.Y - scrollY}", smallFont, Color.FromArgb(215, 215, 215),
            new RectangleF(r.X, lens.Bottom + 2 * S, r.Width, line));
        float swatch = 10 * S, hexWidth = Ui.Measure(hex, smallFont).Width;
        float sx = r.X + (r.Width - swatch - 6 * S - hexWidth) / 2, ty = lens.Bottom + 2 * S + line;
        using (SolidBrush fill = new(c)) g.FillRectangle(fill, sx, ty + (line - swatch) / 2, swatch, swatch);
        using (Pen edge = new(Color.FromArgb(120, 255, 255, 255))) g.DrawRectangle(edge, sx, ty + (line - swatch) / 2, swatch, swatch);
        Ui.DrawTextCentered(g, hex, smallFont, Color.White, new RectangleF(sx + swatch + 6 * S, ty, hexWidth, line));
    }

    // --- messages ---------------------------------------------------------------

    protected override void WndProc(ref Message m)
    {
        // Only a page scrolls: its wheel branch would swallow OnMouseWheel elsewhere.
        if (page.HasValue && ScrollMessage(ref m)) return;
        base.WndProc(ref m);
    }
}
