/*
 * Partial form code that builds the capture overlay's vertical tool bar and horizontal action bar,
 * and handles tool choice, the colour and size palette, drawing new annotations, in-place text
 * editing, undo and redo, and a find bar over text read from the selection. A new shape lives in
 * `drawing` from BeginDraw through UpdateDraw and joins `shapes` only in FinishDraw, right after
 * PushUndo. Undo and redo hold whole cloned copies of the shape list on two stacks, so any code
 * that changes shapes must push a snapshot before the change. Text editing is the exception: it
 * snapshots in BeginEdit and pushes that snapshot in CommitText only if something visible changed.
 * Many entry points call CommitText first, so an open text editor is finished before other state
 * moves.
 */
using System.Drawing.Drawing2D;
using System.Media;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using LiteShot.Core;

namespace LiteShot.Overlay;

internal sealed partial class CaptureOverlay : Form
{
    /// <summary>
    /// The Undo and Redo group must stay last: InvalidateUndoButtons repaints the last group to
    /// refresh them. Their IsEnabled lambdas grey the buttons out while the matching stack is
    /// empty.
    /// </summary>
    private Toolbar BuildToolsBar() => new Toolbar(vertical: true)
        .Group(
            ToolChoiceButton(Tool.Pen, "Pen", "P", Icons.Pen, null),
            ToolChoiceButton(Tool.Line, "Line", "L", Icons.Line, null),
            ToolChoiceButton(Tool.Arrow, "Arrow", "A", Icons.Arrow, null),
            ToolChoiceButton(Tool.Rect, "Rectangle", "R", Icons.Rect, null),
            ToolChoiceButton(Tool.Ellipse, "Ellipse", "E", Icons.Ellipse, null),
            ToolChoiceButton(Tool.Marker, "Marker", "M", Icons.Marker, null),
            ToolChoiceButton(Tool.Text, "Text", "T", Icons.Text, null),
            ToolChoiceButton(Tool.Counter, "Step number", "N", Icons.Counter, "Number"))
        .Group(
            hidePersonalButton = new ToolButton { Tip = "Hide personal info", Label = "Hide info", Shortcut = "H", Glyph = Icons.HidePersonal,
                OnClick = ToggleHidePersonal, IsActive = () => HidingPersonal },
            ToolChoiceButton(Tool.Pixelate, "Pixelate", "B", Icons.Pixelate, null),
            ToolChoiceButton(Tool.BlurBrush, "Blur brush · FacePrivacy.ai", "U", Icons.BlurBrush, null),
            blurFacesButton = new ToolButton { Tip = "Blur faces · Shield blur by FacePrivacy.ai", Shortcut = "F", Glyph = Icons.FaceBlur,
                OnClick = BlurFaces, IsActive = () => findingFaces })
        .Group(
            colorButton = new ToolButton { Tip = "Color and size", Label = "Color", OnClick = () => TogglePalette(colorButton), CustomPaint = PaintColorButton })
        .Group(
            new ToolButton { Tip = "Undo", Shortcut = "Ctrl+Z", Glyph = Icons.Undo, OnClick = Undo, IsEnabled = () => undoStack.Count > 0 },
            new ToolButton { Tip = "Redo", Shortcut = "Ctrl+Y", Glyph = Icons.Redo, OnClick = Redo, IsEnabled = () => redoStack.Count > 0 });

    /// <summary>
    /// Buttons kept in fields are used elsewhere; findButton's bounds centre the find bar in
    /// LayoutFind and are repainted when find opens or closes.
    /// </summary>
    private Toolbar BuildActionsBar() => new Toolbar(vertical: false)
        .Group(scrollButton = ActionButton("Scrolling capture", "S", Icons.ScrollCapture, StartScrollCapture, "Scroll"))
        .Group(ActionButton("Upload and copy link", "Ctrl+D", Icons.Upload, UploadLink, "Upload"),
               shareButton = ActionButton("Share", null, Icons.Share, ShowShareMenu),
               ActionButton("Search similar images", "Ctrl+K", Icons.Search, SearchImage, "Search"),
               ActionButton("Print", "Ctrl+P", Icons.Print, DoPrint))
        .Group(aiEditButton = ActionButton("Edit with AI", "SyncNode", Icons.Sparkles, AiEdit, "AI edit"),
               aiVideoButton = ActionButton("Make a video", "SyncNode", Icons.Video, AiVideo, "Video"),
               ActionButton("Ask AI about it", "Ctrl+Shift+A", Icons.AskAi, AskAi, "Ask AI"))
        .Group(ActionButton("Pin to screen", "Ctrl+T", Icons.Pin, DoPin, "Pin"),
               ActionButton("Copy text (OCR)", "Ctrl+Shift+C", Icons.Ocr, DoOcr, "Copy text"),
               findButton = new ToolButton { Tip = "Find on screen", Label = "Find", Shortcut = "Ctrl+F", Glyph = Icons.FindText,
                   OnClick = ToggleFind, IsActive = () => findOpen })
        .Group(ActionButton("Copy", "Ctrl+C", Icons.Copy, DoCopy),
               ActionButton("Save", "Ctrl+S", Icons.Save, DoSave))
        .Group(ActionButton("Close", "Esc", Icons.Close, CloseOverlay));

    // Repaints the Undo and Redo buttons after the history changes
    private void InvalidateUndoButtons()
    {
        // The bars may not have been built yet, so there is no group to repaint.
        if (tools.Groups.Count == 0) return;
        // The last group is Undo and Redo, as built in BuildToolsBar.
        var undoGroup = tools.Groups[^1];
        InvalidateRect(undoGroup.Bounds, 2);
    }

    private void SetTool(Tool t)
    {
        // With Pen active, pressing Pen again leaves no tool active.
        if (tool == t) t = Tool.None;           // pressing a tool again unchecks it
        // Any open text editor is committed before the tool changes, and the selected shape is
        // dropped.
        CommitText();
        SelectShape(null);
        tool = t;
        InvalidateRect(tools.Bounds, 2);        // the pressed state moved
        if (paletteOpen) InvalidateRect(paletteRect, 2);   // Number's size rows appear or go
        // Hover state is recomputed at the current mouse position so it matches the new tool.
        UpdateHover(mouse);
        // The text ribbon shows or hides with the Text tool at once, not on the next mouse move.
        UpdateView();
    }

    // --- color and size palette -------------------------------------------

    private void TogglePalette(ToolButton anchor)
    {
        // Clicking the same anchor closes the palette; a different anchor closes it and reopens it
        // there.
        if (paletteOpen && ReferenceEquals(paletteAnchor, anchor)) { ClosePalette(); return; }
        if (paletteOpen) ClosePalette();
        HideTooltip();                          // otherwise it lingers under the palette
        paletteAnchor = anchor;
        paletteOpen = true;
        // -1 means no palette entry is hovered.
        paletteHover = -1;
        LayoutPalette();
        UpdateView(force: true);                // the hit-test cutout has to change shape
    }

    private void ClosePalette()
    {
        if (!paletteOpen) return;
        paletteOpen = false;
        InvalidateRect(paletteRect, Px(18f));   // shadows stick out past the panel
        UpdateView();
    }

    /// <summary>
    /// Index encoding: 0 to Palette.Length-1 are colours, CustomColorIndex opens the dialog, and
    /// 100 and up select size presets, so 102 picks SizePresets(t)[2].
    /// </summary>
    private void PaletteClick(int index)
    {
        if (index < 0) return;
        if (index < Palette.Length)
        {
            SetColor(Palette[index]);
            ClosePalette();
        }
        else if (index == CustomColorIndex)
        {
            PickCustomColor();
        }
        else if (index >= 100)
        {
            var t = SizeTool;
            float size = SizePresets(t)[index - 100];
            sizes[t] = size;
            // The size goes to the text being edited, otherwise to the selected shape, and to that
            // shape only when no tool is active.
            if (editing != null) ApplySize(editing, size);
            else if (selectedShape != null && tool == Tool.None) ApplySize(selectedShape, size);
            // The palette stays open after a size pick, and the repaint shows the new choice.
            InvalidateRect(paletteRect, 2);
        }
    }

    private void PickCustomColor()
    {
        // Closed before the modal dialog so it does not stay drawn behind it.
        ClosePalette();
        using var dlg = new ColorDialog { Color = color, FullOpen = true, AnyColor = true };
        if (dlg.ShowDialog(this) == DialogResult.OK) SetColor(dlg.Color);
        Invalidate();
    }

    private void SetColor(Color c)
    {
        color = c;
        // Text being edited changes without a push here, because CommitText compares the colour
        // through Signature.
        if (editing != null)
        {
            editing.Color = c;
            InvalidateRect(EditorBox(editing), 2);
        }
        else if (selectedShape != null)
        {
            // Snapshot taken before the colour changes so Undo restores the old one.
            PushUndo();
            selectedShape.Color = c;
            InvalidateRect(selectedShape.Bounds, Px(8f));
        }
        // The colour buttons paint the current colour, so they need a repaint.
        InvalidateRect(colorButton.Bounds, 3);
        if (textColorButton != null) InvalidateRect(textColorButton.Bounds, 3);
    }

    // --- drawing ------------------------------------------------------------

    private float LiveSize(Tool t) => sizes[t] * S;

    private void BeginDraw(Point p)
    {
        SelectShape(null);
        // The Text tool never creates a `drawing`; it opens or reopens a text editor instead.
        if (tool == Tool.Text)
        {
            StartText(p);
            return;
        }

        straightStroke = false;
        // Two-point shapes start with A and B at the click, degenerate until dragged. Blur
        // strength is round(12·S) but at least 6: S=1 gives 12, S=0.4 gives 5, raised to 6. The
        // counter gets its number at press time.
        drawing = tool switch
        {
            Tool.Pen => new StrokeShape { Points = { p } },
            Tool.Marker => new StrokeShape { Points = { p }, Highlighter = true },
            Tool.Line => new LineShape { A = p, B = p },
            Tool.Arrow => new ArrowShape { A = p, B = p },
            Tool.Rect => new RectShape { A = p, B = p },
            Tool.Ellipse => new EllipseShape { A = p, B = p },
            Tool.Pixelate => new PixelateShape { A = p, B = p },
            Tool.BlurBrush => new BlurBrushShape { Points = { p },
                Strength = Math.Max(6, (int)MathF.Round(12f * S)) },
            Tool.Counter => new CounterShape { Center = p, Number = NextNumber() },
            _ => null,
        };
        // No shape for this tool, so no drag starts.
        if (drawing == null) return;
        drawing.Color = color;
        drawing.Size = LiveSize(tool);
        drag = DragMode.Draw;
        InvalidateRect(drawing.Bounds, Px(8f));
    }

    /// <summary>
    /// One more than the highest existing step number, 1 when there are none; with 1, 2 and 3
    /// present, deleting 2 still gives 4 next.
    /// </summary>
    private int NextNumber() =>
        shapes.OfType<CounterShape>().Select(c => c.Number).DefaultIfEmpty(0).Max() + 1;

    private void UpdateDraw(Point p)
    {
        if (drawing == null) return;
        bool shift = ModifierKeys.HasFlag(Keys.Shift);

        // `dirty` is taken before the change and `after` after it, so both the old and new areas
        // are repainted.
        RectangleF dirty, after;
        switch (drawing)
        {
            case StrokeShape s:
                dirty = s.TailBounds(4);
                if (shift)
                {
                    // Shift draws a straight segment: the last point follows the mouse
                    // instead of new points being added.
                    if (!straightStroke) { s.Points.Add(p); straightStroke = true; }
                    else s.Points[^1] = p;
                }
                else
                {
                    // Releasing Shift goes back to freehand; the straight segment stays in the
                    // stroke.
                    straightStroke = false;
                    var last = s.Points[^1];
                    // Points closer than 2 in summed X and Y distance are skipped: (10,10) to
                    // (11,10) sums to 1 and is dropped.
                    if (Math.Abs(last.X - p.X) + Math.Abs(last.Y - p.Y) >= 2f) s.Points.Add(p);
                }
                after = s.TailBounds(4);
                break;
            case BlurBrushShape b:
                dirty = b.TailBounds(3);
                var lp = b.Points[^1];
                // Unlike the pen, the blur brush ignores Shift.
                if (Math.Abs(lp.X - p.X) + Math.Abs(lp.Y - p.Y) >= 2f) b.Points.Add(p);
                after = b.TailBounds(3);
                break;
            case CounterShape c:
                dirty = c.Bounds;
                // While the button is down, the step number follows the mouse instead of drawing.
                c.Center = p;
                after = c.Bounds;
                break;
            case TwoPointShape t:
                dirty = t.Bounds;
                t.B = shift ? Constrain(t, p) : p;
                after = t.Bounds;
                break;
            default:
                return;
        }
        // A moving drag marks the gesture as more than a click.
        dragMoved = true;
        InvalidateShape(dirty, after);
    }

    // Shift snaps lines and arrows to 45-degree steps, and squares the rectangle,
    // ellipse and pixelate areas off.
    private static PointF Constrain(TwoPointShape t, Point p)
    {
        float dx = p.X - t.A.X, dy = p.Y - t.A.Y;
        if (t is LineShape or ArrowShape)
        {
            // Rounds the angle to the nearest multiple of 45 degrees and keeps the length: dx=10,
            // dy=3 gives about 0.29 rad, 0.37 steps, rounding to 0, so B lands 10.44 to the right
            // of A.
            double a = Math.Round(Math.Atan2(dy, dx) / (Math.PI / 4)) * (Math.PI / 4);
            float len = MathF.Sqrt(dx * dx + dy * dy);
            return new PointF(t.A.X + (float)Math.Cos(a) * len,
                              t.A.Y + (float)Math.Sin(a) * len);
        }
        // Square side is the larger delta, keeping each sign, with zero counted as positive:
        // dx=-5, dy=20 gives B at (A.X-20, A.Y+20).
        float side = Math.Max(Math.Abs(dx), Math.Abs(dy));
        return new PointF(t.A.X + Math.Sign(dx == 0 ? 1 : dx) * side,
                          t.A.Y + Math.Sign(dy == 0 ? 1 : dy) * side);
    }

    private void FinishDraw()
    {
        // `drawing` is cleared before any return, so no path leaves a stale shape in progress.
        var finished = drawing;
        drawing = null;
        straightStroke = false;
        if (finished == null) return;
        // A click without a drag adds nothing and leaves no undo entry, but its preview is
        // repainted away.
        if (finished.IsDegenerate)
        {
            InvalidateRect(finished.Bounds, Px(8f));   // a click without a drag
            return;
        }
        // The snapshot is taken before the add, so Undo removes the new shape.
        PushUndo();
        shapes.Add(finished);
        InvalidateRect(finished.Bounds, Px(8f));
    }

    // --- text ---------------------------------------------------------------

    private void StartText(Point p)
    {
        // The last match in the list, the most recently added, wins, with 2 pixels of tolerance.
        var hit = shapes.OfType<TextShape>().LastOrDefault(t => t.Hit(p, 2f));
        if (hit != null)
        {
            BeginEdit(hit, isNew: false);
            caret = hit.IndexAt(p);           // a click reads like a text field
            return;
        }
        var t = NewTextShape();
        // The position is raised by half a line so the click falls mid-way down the first line.
        t.Pos = new PointF(p.X, p.Y - t.LineHeight / 2f);
        BeginEdit(t, isNew: true);
    }

    // Everything the user can tell apart, for undo purposes.
    private static string Signature(TextShape t) =>
        $"{t.Text}\x1{t.Color.ToArgb()}\x1{t.Size}\x1{t.Pos}\x1{t.FamilyName}\x1{t.Bold}{t.Italic}{t.Align}{t.Look}";

    /// <summary>
    /// Only one text edit is open at a time; the previous one is committed because they share
    /// editSnapshot, editIsNew and editSignature.
    /// </summary>
    private void BeginEdit(TextShape t, bool isNew)
    {
        CommitText();
        SelectShape(null);
        // Snapshot first, before new text joins the shapes
        editSnapshot = Snapshot();
        editIsNew = isNew;
        editSignature = Signature(t);
        // New text joins the shapes while it is edited, so it draws like the rest; CommitText
        // removes it again if it ends up blank.
        if (isNew) shapes.Add(t);
        editing = t;
        // The caret starts at the end; StartText then moves it to the clicked character for
        // existing text.
        caret = t.Text.Length;
        RememberStyle(t);
        RestartCaret();
        InvalidateRect(EditorBox(t), 3);
        UpdateHover(mouse);
        UpdateView(force: true);
    }

    private void CommitText()
    {
        if (editing == null) return;
        var t = editing;
        // `editing` is cleared first, so nested calls see no open edit.
        editing = null;
        caretTimer.Stop();
        bool empty = string.IsNullOrWhiteSpace(t.Text);
        // Blank text is removed, so clearing existing text deletes the shape.
        if (empty) shapes.Remove(t);
        // New text counts as a change only if it is not blank; existing text counts if emptied or
        // its signature differs. Typing new text and erasing it all leaves no undo entry.
        bool changed = editIsNew ? !empty : empty || Signature(t) != editSignature;
        if (changed && editSnapshot != null)
        {
            // The snapshot from BeginEdit is pushed directly, because the shapes already hold the
            // edit and PushUndo would record the edited state.
            undoStack.Push(editSnapshot);
            redoStack.Clear();
            InvalidateUndoButtons();
        }
        editSnapshot = null;
        InvalidateRect(EditorBox(t), 4);
        UpdateView(force: true);
    }

    // --- undo/redo ----------------------------------------------------------

    private List<Annotation> Snapshot() => shapes.Select(s => s.Clone()).ToList();

    // Call right before changing shapes
    private void PushUndo()
    {
        // Each shape is cloned, so later edits to live shapes never alter history.
        undoStack.Push(Snapshot());
        redoStack.Clear();
        coalesceTarget = null;
        InvalidateUndoButtons();
    }

    // Dragging or nudging one shape fires many changes in a row: one undo covers them.
    private void PushUndoCoalesced(object? target)
    {
        // Same target within 1 second of the last call adds no entry and refreshes the timer;
        // nudges at 0, 0.6 and 1.3 seconds make one entry. Any PushUndo clears the target, so the
        // next call starts a fresh entry.
        if (ReferenceEquals(target, coalesceTarget) &&
            (DateTime.UtcNow - lastCoalescedUndo).TotalSeconds < 1.0)
        {
            lastCoalescedUndo = DateTime.UtcNow;
            return;
        }
        PushUndo();
        coalesceTarget = target;
        lastCoalescedUndo = DateTime.UtcNow;
    }

    private void Restore(List<Annotation> snapshot)
    {
        // The list object stays the same; its contents become the snapshot's shapes, which are now
        // live.
        shapes.Clear();
        shapes.AddRange(snapshot);
        // The old selected object is not in the restored list, so the selection is dropped.
        selectedShape = null;
        coalesceTarget = null;
        InvalidateRect(Rectangle.Inflate(sel, 4, 4));
        InvalidateUndoButtons();
    }

    private void Undo()
    {
        CommitText();
        if (undoStack.Count == 0) return;
        // The current state goes to the other stack before restoring, so Redo can return to it.
        redoStack.Push(Snapshot());
        Restore(undoStack.Pop());
    }

    private void Redo()
    {
        CommitText();
        if (redoStack.Count == 0) return;
        undoStack.Push(Snapshot());
        Restore(redoStack.Pop());
    }

    private void DeleteSelectedShape()
    {
        if (selectedShape == null) return;
        var removed = selectedShape;
        // Snapshot taken while the shape is still in the list, so Undo brings it back.
        PushUndo();
        shapes.Remove(removed);
        selectedShape = null;
        InvalidateRect(removed.Bounds, Px(8f));
    }

    // --- find on screen -----------------------------------------------------

    private bool FindVisible => findOpen && ChromeVisible;

    private void ToggleFind()
    {
        if (findOpen) CloseFind(); else OpenFind();
    }

    private void OpenFind()
    {
        if (closing) return;
        // Pressing Find again while open refocuses the box and selects its text.
        if (findOpen)
        {
            findBox?.Focus();
            findBox?.SelectAll();
            return;
        }
        // With nothing selected, search the whole screen.
        if (!hasSel) SelectAll();
        // Other popups and an open text edit are closed so only the find bar takes input.
        CommitText();
        ClosePalette();
        CloseAiPrompt();
        HideTooltip();
        findOpen = true;
        findIndex = 0;
        // The box is made once and reused; closing only hides it.
        findBox ??= CreateFindBox();
        findBox.Visible = true;
        // forces a fresh layout
        findLayoutKey = "";
        StartFindScan();
        LayoutFind();
        InvalidateRect(findButton.Bounds, 3);
        UpdateView(force: true);
        findBox.Focus();
        findBox.SelectAll();
    }

    private TextBox CreateFindBox()
    {
        var box = new TextBox { BorderStyle = BorderStyle.None, Visible = false };
        Controls.Add(box);
        Native.SetCueBanner(box, "Find on screen");
        // Typing returns to the first match and re-searches the scan already held; no new text
        // reading starts.
        box.TextChanged += (_, _) => { findIndex = 0; UpdateFindHits(); };
        return box;
    }

    private void CloseFind()
    {
        if (!findOpen) return;
        findOpen = false;
        findHover = -1;
        if (findBox != null) findBox.Visible = false;
        // Matches are dropped on close, so the outlines disappear.
        findHits = new List<RectangleF>();
        InvalidateRect(findRect, Px(18f));
        InvalidateRect(findButton.Bounds, 3);
        if (hasSel) InvalidateRect(Rectangle.Inflate(sel, 8, 8));
        // Focus is returned from the box to the form.
        Focus();                                // hand the keyboard back to the overlay
        UpdateView(force: true);
    }

    // Reads the text in the selection once, in the background, and keeps the result.
    private void StartFindScan()
    {
        // A scan whose area covers the selection is reused, even one still running or failed, and
        // searched again for the text still in the box.
        if (findScan != null && findScanArea.Contains(sel)) { UpdateFindHits(); return; }
        // Clipped to the captured image; areas under 4 pixels on a side are not read.
        var area = Rectangle.Intersect(sel, new Rectangle(Point.Empty, shot.Size));
        if (area.Width < 4 || area.Height < 4) return;
        findScanArea = area;
        // The crop belongs to the task and is disposed there once reading ends.
        var crop = shot.Clone(area, shot.PixelFormat);
        var scan = findScan = Task.Run(async () =>
        {
            using (crop) return await OcrService.RecognizeWordsAsync(crop).ConfigureAwait(false);
        });
        // The continuation runs off the UI thread and posts back with BeginInvoke; results from a
        // scan that was replaced are ignored.
        _ = scan.ContinueWith(_ =>
        {
            // The form can be closing while the task finishes
            try
            {
                if (!closing && IsHandleCreated)
                    BeginInvoke(() => { if (ReferenceEquals(findScan, scan)) UpdateFindHits(); });
            }
            catch (InvalidOperationException) { }
        }, TaskScheduler.Default);
        // Runs at once with the scan unfinished, so matches clear and the status can show
        // "Reading…".
        UpdateFindHits();
    }

    // Runs the search over the finished scan and outlines what it found.
    private void UpdateFindHits()
    {
        if (!findOpen) return;
        var hits = new List<RectangleF>();
        bool related = false;
        string query = findBox?.Text ?? "";
        var scan = findScan;
        // Searching needs a successful scan and a non-blank query; otherwise the hit list stays
        // empty.
        if (scan is { IsCompletedSuccessfully: true } && query.Trim().Length > 0)
        {
            // Scan results are relative to the scanned area; move them onto the form.
            RectangleF ToForm(RectangleF r) => new(
                r.X + findScanArea.X,
                r.Y + findScanArea.Y,
                r.Width, r.Height);
            // Each word rectangle is shifted by the scanned area's origin, which is already in form
            // coordinates: a word at (5,5) in an area at (200,100) lands at (205,105).
            hits = TextFinder.Find(scan.Result, query).Select(ToForm).ToList();
            // Nothing word-for-word: fall back to related matches rather than going silent
            if (hits.Count == 0)
            {
                hits = TextFinder.FindRelated(scan.Result, query).Select(ToForm).ToList();
                related = hits.Count > 0;
            }
        }
        findHits = hits;
        findRelated = related;
        // The current index is clamped into the new hit list, or 0 when empty.
        findIndex = hits.Count == 0 ? 0 : Math.Clamp(findIndex, 0, hits.Count - 1);
        RevealFindHit();
        if (hasSel) InvalidateRect(Rectangle.Inflate(sel, 8, 8));
        InvalidateRect(findRect, 2);
        UpdateView(force: true);
    }

    /// <summary>
    /// Checked in order: no scan, still reading, failed (InvalidOperationException means no OCR
    /// language), blank query, no matches, then a 1-based position.
    /// </summary>
    private string FindStatus
    {
        get
        {
            if (findScan == null) return "";
            if (!findScan.IsCompleted) return "Reading…";
            if (!findScan.IsCompletedSuccessfully)
                return findScan.Exception?.InnerException is InvalidOperationException
                    ? "No OCR language" : "Couldn't read";
            if ((findBox?.Text.Trim().Length ?? 0) == 0) return "";
            if (findHits.Count == 0) return "No matches";
            return findRelated ? $"{findIndex + 1} of {findHits.Count} related"
                               : $"{findIndex + 1} of {findHits.Count}";
        }
    }

    private void StepFind(int delta)
    {
        if (findHits.Count == 0) return;
        // The double modulo wraps negatives: index 0, delta -1, 5 hits gives (-1 + 5) % 5 = 4.
        findIndex = ((findIndex + delta) % findHits.Count + findHits.Count) % findHits.Count;
        RevealFindHit();
        if (hasSel) InvalidateRect(Rectangle.Inflate(sel, 8, 8));
        InvalidateRect(findRect, 2);
        UpdateView(force: true);
    }

    // Scrolls a page selection so the current match is on screen.
    private void RevealFindHit()
    {
        // Only a page selection, with `page` set, scrolls.
        if (!page.HasValue || findHits.Count == 0) return;
        var hit = findHits[findIndex];
        // The monitor the selection is on
        var b = MonitorAt(Point.Round(Center(sel)));
        const float pad = 60f;
        // Nothing moves while the hit sits at least 60·S below the monitor top and 140·S above its
        // bottom.
        if (hit.Top >= b.Top + pad * S && hit.Bottom <= b.Bottom - 140f * S) return;
        int viewTop = b.Top - scrollY;          // before the move: view row -> virtual y
        // Aims to put the hit a third of the way down: monitor top 0, scrollY 200, height 1080 and
        // hit top 1500 give viewTop -200 and ScrollTo(1340).
        ScrollTo((int)(hit.Top - viewTop - b.Height / 3f));
    }

    // Highlights every match and leaves the find bar.
    private void MarkFindHits()
    {
        if (findHits.Count == 0) return;
        var marks = findHits.Select(h =>
        {
            // A horizontal marker stroke across the match
            float thick = h.Height * 1.15f;
            float y = h.Top + h.Height / 2f;
            var s = new StrokeShape { Highlighter = true, Color = FindYellow, Size = thick };
            // A match narrower than the pen gets a single point in its middle
            float half = thick / 2f;
            // Ends are inset by half the thickness: a 40 by 20 match gets thickness 23 and ends 17
            // apart; a 20 by 20 match gets `to` below `from`, so one centre point.
            float from = h.Left + half, to = h.Right - half;
            if (to <= from) s.Points.Add(new PointF(h.Left + h.Width / 2f, y));
            else { s.Points.Add(new PointF(from, y)); s.Points.Add(new PointF(to, y)); }
            return (Annotation)s;
        }).ToList();
        AddShapes(marks);
        // The bar closes after the marks are added, which clears the outlines.
        CloseFind();
        ShowFlash(marks.Count == 1 ? "Highlighted 1 match" : $"Highlighted {marks.Count} matches");
    }

    private int FindHitAt(Point p)
    {
        for (int i = 0; i < findHits.Count; i++)
            if (RectangleF.Inflate(findHits[i], 3f * S, 2f * S).Contains(p)) return i;
        return -1;
    }

    private int FindButtonAt(Point p)
    {
        for (int i = 0; i < findButtons.Length; i++)
            if (findButtons[i].Contains(p)) return i;
        return -1;
    }

    private void FindClick(Point p)
    {
        // Button order follows LayoutFind: 0 previous, 1 next, 2 Highlight.
        switch (FindButtonAt(p))
        {
            case 0: StepFind(-1); break;
            case 1: StepFind(1); break;
            case 2: MarkFindHits(); break;
        }
        if (findOpen) findBox?.Focus();       // the box loses it when a button is clicked
    }

    // Keys for the find bar; the arrows and Ctrl+A only while the box has the keyboard
    private bool HandleFindKey(Keys k)
    {
        // Returns true when the key is handled; otherwise the key passes on, so arrows and Ctrl+A
        // reach other handlers while the box is unfocused.
        bool active = findBox is { Focused: true };
        switch (k)
        {
            case Keys.Escape: CloseFind(); return true;
            case Keys.Down:
                if (active) { StepFind(1); return true; } break;
            case Keys.Enter: case Keys.F3:
                StepFind(1); return true;
            case Keys.Up:
                if (active) { StepFind(-1); return true; } break;
            case Keys.Shift | Keys.Enter: case Keys.Shift | Keys.F3:
                StepFind(-1); return true;
            case Keys.Control | Keys.Enter:
                MarkFindHits(); return true;
            case Keys.Control | Keys.F:
                OpenFind(); return true;
            case Keys.Control | Keys.A:
                if (active) { findBox!.SelectAll(); return true; } break;
        }
        return false;
    }

    private void LayoutFind()
    {
        if (!findOpen) return;
        // A selection that grew past the scanned area starts a new scan.
        if (findScan != null && !findScanArea.Contains(sel)) StartFindScan();
        // The layout is recomputed only when selection, S, action bar bounds or scroll change.
        string key = $"{sel}|{S}|{actions.Bounds}|{scrollY}";
        if (key == findLayoutKey) return;
        findLayoutKey = key;
        var b = MonitorAt(Center(sel));
        float pad = 8f * S, barH = 50f * S, btn = 34f * S, gap = 4f * S;
        float iconW = 34f * S;
        float fieldW = 200f * S + Ui.Measure(FindStatusSample, smallFont).Width + 16f * S;
        float highlightW = Ui.Measure("Highlight", smallFont).Width + 52f * S;
        // The width adds the icon, field, two square buttons, the Highlight button, gaps and
        // padding.
        float w = iconW + fieldW + gap + btn * 2 + gap * 2 + highlightW + pad + 4f * S;
        // Beyond the bar, away from the selection; flipped when it runs off the monitor
        var bar = actions.Bounds;
        // The bar counts as below when its top is at or under the selection's bottom, with 1 pixel
        // of tolerance.
        bool below = bar.Top >= sel.Bottom - 1f;
        float x = findButton.Bounds.Left + findButton.Bounds.Width / 2f - w / 2f;
        float y = below ? bar.Bottom + 12f * S : bar.Top - 12f * S - barH;
        // Flipped to the other side if it would leave the monitor, then clamped.
        if (y + barH > b.Bottom - 4) y = bar.Top - 12f * S - barH;
        if (y < b.Top + 4) y = bar.Bottom + 12f * S;
        // Math.Max keeps the upper bound at or above the lower one, since Math.Clamp throws when
        // min exceeds max on a monitor narrower than the bar.
        x = Math.Clamp(x, b.Left + 4f, Math.Max(b.Left + 4f, b.Right - w - 4f));
        y = Math.Clamp(y, b.Top + 4f, Math.Max(b.Top + 4f, b.Bottom - barH - 4f));
        findRect = new RectangleF(MathF.Round(x), MathF.Round(y), MathF.Ceiling(w), MathF.Ceiling(barH));
        findFieldRect = new RectangleF(findRect.X + iconW, findRect.Y + pad,
            fieldW, barH - pad * 2);
        float bx = findFieldRect.Right + gap * 2, by = findRect.Y + (barH - btn) / 2f;
        findButtons[0] = new RectangleF(bx, by, btn, btn); bx += btn + gap;
        findButtons[1] = new RectangleF(bx, by, btn, btn); bx += btn + gap;
        findButtons[2] = new RectangleF(bx, by, highlightW, btn);

        if (findBox == null) return;
        // A new font is made each layout; the previous one is disposed only after the box has the
        // new one.
        var f = Ui.MakeFont((AppSettings.Current.BrightMode ? 15.5f : 14.5f) * S);
        findBox.Font = f;
        findFont?.Dispose();
        findFont = f;
        // The box colours follow the tone behind the bar, so it matches the painted field.
        var tone = glass.ToneAt(findRect, sel);
        findBox.BackColor = FieldColor(tone);
        findBox.ForeColor = tone.Glyph;
        int boxH = findBox.PreferredHeight;
        float statusW = Ui.Measure(FindStatusSample, smallFont).Width + 16f * S;
        // Inset 14·S inside the field, reserving room on the right for the status text; Y has
        // scrollY taken off, unlike the painted rectangles.
        findBox.SetBounds((int)(findFieldRect.X + 14f * S),
            (int)(findFieldRect.Y + (findFieldRect.Height - boxH) / 2f) - scrollY,
            (int)(findFieldRect.Width - 14f * S - statusW), boxH);
    }
}
