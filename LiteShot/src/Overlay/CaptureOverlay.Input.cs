/*
 * Paints the find overlay and the find bar, and routes every mouse, wheel and key event the
 * capture overlay receives. A mouse press walks a fixed priority ladder (find bar, AI prompt,
 * palette, toolbar buttons, chrome, open text editor, then handles, drawing, shapes, moving the
 * selection and finally a new selection) and records a DragMode. OnMouseMove carries that mode out
 * and OnMouseUp settles it. CancelDrag and RightClick unwind the same state using selAtStart,
 * prevSel and the dragSnapshot taken when the drag began. Keys pass through ProcessCmdKey in a
 * fixed order, and in-place text editing works on the editing shape's string through
 * HandleEditKey, InsertText, EditText and MoveCaret.
 */
using System.Drawing.Drawing2D;

namespace LiteShot.Overlay;

internal sealed partial class CaptureOverlay
{
    // The yellow wash marks exactly what the OCR found, so the words behind it stay recognizable.
    // Markup, not destruction — on a black wash they'd vanish into the same dark stroke the real
    // destructive blackout draws.
    private void DrawFindHits(Graphics g)
    {
        // With no hits or no selection nothing is drawn, so the selection keeps its normal look.
        if (findHits.Count == 0 || !hasSel) return;
        bool bright = AppSettings.Current.BrightMode;
        // The clip set below must not leak into later painting, so the state is saved here and
        // restored at the end.
        GraphicsState state = g.Save();
        g.SetClip(sel, CombineMode.Intersect);
        // The dim layer is the selection minus each hit, inflated by the same 3S by 2S as the wash
        // paths. At S = 1, a 100 by 20 hit leaves a 106 by 24 hole that lines up exactly with its
        // wash.
        using (Region dimArea = new(sel))
        {
            foreach (RectangleF hit in findHits) dimArea.Exclude(RectangleF.Inflate(hit, 3 * S, 2 * S));
            using SolidBrush dimBrush = new(Color.FromArgb(bright ? 125 : 85, Color.Black));
            g.FillRegion(dimBrush, dimArea);
        }
        Color washColor = findRelated ? FindBlue : FindYellow;
        for (int i = 0; i < findHits.Count; i++)
        {
            bool current = i == findIndex;
            using GraphicsPath wash = Ui.RoundRect(RectangleF.Inflate(findHits[i], 3 * S, 2 * S), 4 * S);
            // The current hit gets a stronger fill (alpha 95 against 55) and an orange outline 3S
            // wide instead of 1.6S. Bright mode multiplies the width by 1.4, so at S = 1.5 the
            // current outline is 3 × 1.5 × 1.4 = 6.3 px.
            using (SolidBrush fill = new(Color.FromArgb(current ? 95 : 55, washColor))) g.FillPath(fill, wash);
            using Pen outline = new(current ? FindOrange : washColor, (current ? 3f : 1.6f) * S * (bright ? 1.4f : 1));
            g.DrawPath(outline, wash);
        }
        g.Restore(state);
    }

    // --- find -----------------------------------------------------------

    private void DrawFind(Graphics g)
    {
        // The tone is sampled from what lies under the bar inside the selection, and every colour
        // below comes from it so glyphs keep contrast against the backdrop.
        GlassTone tone = glass.ToneAt(findRect, sel);
        // A radius of half the height makes the bar a pill.
        glass.Draw(g, findRect, findRect.Height / 2, sel, tone, S, true);
        float mag = 19 * S;
        Icons.Draw(g, new RectangleF(findRect.X + 13 * S, findRect.Y + (findRect.Height - mag) / 2, mag, mag),
            tone.Glyph, Icons.FindText, tone.Bright ? 2.3f : 1.8f);

        // A null findBox counts as not typing, so the rim then stays a faint 1 px line instead of
        // the 2S accent.
        bool typing = findBox?.Focused == true;
        using (GraphicsPath field = Ui.RoundRect(findFieldRect, findFieldRect.Height / 2))
        {
            using SolidBrush fill = new(FieldColor(tone));
            g.FillPath(fill, field);
            using Pen rim = new(typing ? (tone.Bright ? tone.On : SystemTheme.Accent) : Ui.WithAlpha(tone.Glyph, 50), typing ? 2 * S : 1);
            g.DrawPath(rim, field);
        }

        string status = FindStatus;
        if (status.Length > 0)
        {
            // The status is right-aligned inside the field with 14S of padding. For a field ending
            // at x = 400, S = 1 and a text 60 wide, drawing starts at x = 326.
            SizeF textSize = Ui.Measure(status, smallFont);
            // The colour is chosen by exact string comparison. Failure texts are red, results from
            // related matching are blue, and anything else uses the secondary tone.
            Color statusColor = status == "No matches" || status == "Couldn't read" || status == "No OCR language"
                ? (tone.Light ? Color.FromArgb(200, 40, 30) : Color.FromArgb(255, 120, 110))
                : findRelated ? (tone.Light ? Color.FromArgb(0, 100, 220) : Color.FromArgb(100, 180, 255))
                : tone.Secondary;
            Ui.DrawText(g, status, smallFont, statusColor,
                new PointF(findFieldRect.Right - 14 * S - textSize.Width, findFieldRect.Y + (findFieldRect.Height - textSize.Height) / 2));
        }

        // Without hits the arrows and the Highlight pill show the disabled colour and get no hover
        // wash.
        bool found = findHits.Count > 0;
        for (int i = 0; i < findButtons.Length; i++)
        {
            RectangleF button = findButtons[i];
            if (found && findHover == i)
            {
                using GraphicsPath hover = Ui.RoundRect(button, button.Height / 2);
                using SolidBrush wash = new(tone.Hover);
                g.FillPath(wash, hover);
            }
            Color glyph = found ? tone.Glyph : tone.Disabled;
            if (i == 2)
            {
                // Highlight earns a pill: its state is on/off, and a bare marker was the one tool
                // on the row that didn't look it.
                using GraphicsPath chip = Ui.RoundRect(button, button.Height / 2);
                using (Pen outline = new(Ui.WithAlpha(glyph, tone.Bright ? 255 : 90), tone.Bright ? 2f * S : 1f)) g.DrawPath(outline, chip);
                float mark = 16 * S;
                float labelWidth = Ui.Measure("Highlight", smallFont).Width;
                // The marker, a 6S gap and the label are centred as one group. At S = 1, in a
                // button 110 wide with the label measuring 52, the group starts at button.X + (110
                // − 16 − 6 − 52) / 2 = button.X + 18.
                float x = button.X + (button.Width - mark - 6 * S - labelWidth) / 2;
                Icons.Draw(g, new RectangleF(x, button.Y + (button.Height - mark) / 2, mark, mark), glyph, Icons.Marker, 1.8f);
                Ui.DrawTextCentered(g, "Highlight", smallFont, glyph, new RectangleF(x + mark + 6 * S, button.Y, labelWidth, button.Height));
            }
            else
            {
                float icon = 18 * S;
                // Index 0 draws an upward chevron (apex at y 9) and index 1 a downward one (apex
                // at y 15).
                bool up = i == 0;
                Icons.Draw(g, new RectangleF(button.X + (button.Width - icon) / 2, button.Y + (button.Height - icon) / 2, icon, icon),
                    glyph, (gg, pen, _) => gg.DrawLines(pen, up
                        ? [new PointF(6.5f, 14.5f), new PointF(12, 9), new PointF(17.5f, 14.5f)]
                        : [new PointF(6.5f, 9.5f), new PointF(12, 15), new PointF(17.5f, 9.5f)]),
                    tone.Bright ? 2.4f : 2f);
            }
        }
    }

    // --- mouse ----------------------------------------------------------

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (closing) return;
        Point p = e.Location;
        // The position is stored before the button filter, so OnMouseMove's unchanged-position
        // check compares against this press.
        mouse = p;
        // Right-click is handled before anything else, and other non-left buttons are ignored.
        if (e.Button == MouseButtons.Right) { RightClick(); return; }
        if (e.Button != MouseButtons.Left) return;
        HideTooltip();
        // An open popup claims clicks inside it. A click elsewhere closes it and then falls
        // through, so the same click still acts on what lies beneath, unless it landed on the
        // button that opens that popup.
        if (findOpen)
        {
            if (FindVisible && findRect.Contains(p)) { FindClick(p); return; }
            int hit = FindHitAt(p);
            // A click on a washed match in the image makes that match the current one.
            if (hit >= 0) { findIndex = hit; StepFind(0); return; }
            // This is tested before CloseFind so that clicking the find button while the bar is
            // open only closes it and does not press the button again.
            bool onFindButton = findButton.Bounds.Contains(p);     // the bar's own way out
            CloseFind();
            if (onFindButton) return;
        }
        if (aiMode.HasValue)
        {
            if (AiOpen && aiRect.Contains(p)) { AiClick(p); return; }
            bool sameButton = (aiMode == AiKind.Edit ? aiEditButton : aiVideoButton).Bounds.Contains(p);
            CloseAiPrompt();
            if (sameButton) return;       // the same button again is a plain close
        }
        if (paletteOpen)
        {
            if (paletteRect.Contains(p)) { PaletteClick(PaletteHit(p)); return; }
            bool onAnchor = paletteAnchor?.Bounds.Contains(p) == true;
            ClosePalette();
            if (onAnchor) return;    // same button again is a close, not close-and-reopen
        }
        // Buttons only arm on press. OnMouseUp fires the click if the release is still over them,
        // and capture makes sure that release arrives even outside the form.
        ToolButton button = HitButton(p);
        if (button != null)
        {
            if (!button.Enabled) return;
            pressedButton = button;
            InvalidateGroupOf(button);
            Capture = true;
            return;
        }
        if (OnChrome(p)) return;

        // Dragging the editor frame moves the label. The null snapshot means this move neither
        // pushes undo (see OnMouseUp) nor is reverted by CancelDrag.
        if (editing != null)
        {
            if (OnEditorFrame(editing, p))
            {
                dragStart = lastMouse = p;
                dragMoved = false;
                movingShape = editing;
                dragSnapshot = null;
                drag = DragMode.MoveShape;
                return;
            }
            if (EditorBox(editing).Contains(p))
            {
                caret = editing.IndexAt(p);
                caretOn = true;
                InvalidateRect(EditorBox(editing), 2);
                return;
            }
            // A click outside the editor commits the text. With the Text tool active that click
            // does nothing more, so it does not also start a new label.
            CommitText();
            if (tool == Tool.Text) return;
        }

        dragStart = lastMouse = p;
        dragMoved = false;
        if (hasSel)
        {
            // The order gives resize handles priority over drawing, drawing over picking shapes,
            // and shapes over moving the selection.
            int handle = HitHandle(p);
            if (handle >= 0) { drag = DragMode.Resize; resizeHandle = handle; selAtStart = sel; return; }
            if (tool != Tool.None) { BeginDraw(p); return; }
            Annotation hit = HitShape(p);
            if (hit != null)
            {
                SelectShape(hit);
                movingShape = hit;
                drag = DragMode.MoveShape;
                // The snapshot is taken before any movement, so undo and CancelDrag can return to
                // the pre-drag shapes.
                dragSnapshot = Snapshot();
                UpdateView(true);
                return;
            }
            SelectShape(null);
            if (sel.Contains(p)) { drag = DragMode.MoveSelection; selAtStart = sel; return; }
        }
        // The old selection is kept because sel is only replaced once the drag passes the dead
        // zone, and a cancelled new selection restores it.
        prevSel = sel;
        prevHasSel = hasSel;
        drag = DragMode.NewSelection;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (closing) return;
        Point p = e.Location;
        // A move event at an unchanged position is ignored unless a drag is running.
        if (p == mouse && drag == DragMode.None) return;
        mouse = p;
        mouseInside = true;

        switch (drag)
        {
            case DragMode.NewSelection:
                // A 4 px dead zone keeps a still click a click, so OnMouseUp can adopt the hovered
                // window instead. Once passed, dragMoved stays true and smaller moves keep
                // updating.
                if (dragMoved || Math.Abs(p.X - dragStart.X) >= 4 || Math.Abs(p.Y - dragStart.Y) >= 4)
                {
                    if (!dragMoved) { dragMoved = true; SelectShape(null); hoverWindow = null; }
                    hasSel = true;
                    sel = RectFromPoints(dragStart, p, (ModifierKeys & Keys.Shift) != 0);
                    UpdateScale(false);
                }
                break;
            case DragMode.MoveSelection:
                if (dragMoved || p != dragStart)
                {
                    dragMoved = true;
                    // The offset is measured from the grab point and applied to selAtStart, not
                    // accumulated per event, so repeated clamping cannot drift the selection.
                    sel = ClampInside(new Rectangle(selAtStart.X + p.X - dragStart.X, selAtStart.Y + p.Y - dragStart.Y, selAtStart.Width, selAtStart.Height));
                    UpdateScale(false);
                }
                break;
            case DragMode.Resize:
                dragMoved = true;
                sel = ResizeRect(selAtStart, resizeHandle, p.X - dragStart.X, p.Y - dragStart.Y);
                UpdateScale(false);
                break;
            case DragMode.Draw:
                UpdateDraw(p);
                break;
            case DragMode.MoveShape:
                // Shapes move incrementally from lastMouse, because Move takes a delta. A step
                // from (100, 50) to (104, 47) calls Move(4, −3). The old and new areas are both
                // repainted, using the editor box when the shape is being edited.
                if (movingShape != null && p != lastMouse)
                {
                    RectangleF beforeMove = ReferenceEquals(movingShape, editing) ? EditorBox(editing) : movingShape.Bounds;
                    movingShape.Move(p.X - lastMouse.X, p.Y - lastMouse.Y);
                    dragMoved = true;
                    InvalidateShape(beforeMove, ReferenceEquals(movingShape, editing) ? EditorBox(editing) : movingShape.Bounds);
                }
                break;
            default:
                // Hover is frozen while a button is held, so the pressed look is not replaced.
                if (pressedButton == null) UpdateHover(p);
                break;
        }
        // lastMouse is updated after every case, which keeps the next MoveShape delta relative to
        // this event.
        lastMouse = p;
        UpdateBrushCursor();
        UpdateView(false);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (closing || e.Button != MouseButtons.Left) return;
        Capture = false;
        if (pressedButton != null)
        {
            // The field is cleared before OnClick runs, so the click handler never sees a button
            // still pressed.
            ToolButton button = pressedButton;
            pressedButton = null;
            InvalidateGroupOf(button);
            if (button.Bounds.Contains(e.Location) && button.Enabled) button.OnClick();
            // The click can move what is under the cursor, so the mouse is retested rather than
            // left for the next move.
            if (!closing) UpdateHover(e.Location);
            return;
        }
        // The mode is read and then reset before acting, so anything called below sees no drag in
        // progress.
        DragMode finished = drag;
        drag = DragMode.None;
        switch (finished)
        {
            case DragMode.NewSelection:
                // A click without movement and with no selection adopts the window under the
                // cursor as the selection.
                if (!dragMoved && !hasSel && hoverWindow is { } window)
                {
                    sel = window;
                    hasSel = true;
                    hoverWindow = null;
                    UpdateScale(false);
                }
                break;
            case DragMode.Draw: FinishDraw(); break;
            case DragMode.MoveShape:
                // Undo is pushed only for a real move that has a snapshot. A plain click on a
                // shape leaves both stacks untouched, and a new step clears redo.
                if (dragMoved && dragSnapshot != null) { undoStack.Push(dragSnapshot); redoStack.Clear(); InvalidateUndoButtons(); }
                dragSnapshot = null;
                movingShape = null;
                break;
        }
        dragMoved = false;
        // The steps above can close the overlay, and nothing more may run once it is closing.
        if (closing) return;
        // With the pick armed, a finished selection starts the scrolling capture.
        if (pickForScrolling && finished == DragMode.NewSelection && hasSel) { StartScrollCapture(); return; }
        UpdateHover(e.Location);
        UpdateView(true);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        if (closing || e.Button != MouseButtons.Left || !hasSel) return;
        if (OnChrome(e.Location)) return;
        Annotation hit = HitShape(e.Location);
        if (hit is TextShape text && (tool == Tool.None || tool == Tool.Text))
        {
            // The second press of a double-click has already begun a shape move in OnMouseDown.
            // Clearing it here makes the following release end nothing and push no undo.
            drag = DragMode.None;
            dragSnapshot = null;
            BeginEdit(text, false);
            caret = text.IndexAt(e.Location);
            return;
        }
        // Double-clicking empty space inside the selection with no tool active copies the capture.
        if (tool == Tool.None && hit == null && sel.Contains(e.Location)) DoCopy();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        mouseInside = false;
        UpdateView(false);
    }

    // Wheel = size. WinForms routes this to the control under the cursor even on an inactive
    // whole-screen overlay, so no activation is needed.
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        if (closing || !hasSel) return;
        // Only the wheel's direction counts. A full notch and a small high-resolution delta both
        // change the size by one increment.
        int step = Math.Sign(e.Delta);
        if (step == 0) return;
        Tool role;
        Annotation target = null;
        // The size target is, in order: the text being edited, the selected shape when no tool is
        // active, otherwise the active tool's default.
        if (editing != null) { role = Tool.Text; target = editing; }
        else if (selectedShape != null && tool == Tool.None) { role = ToolOf(selectedShape); target = selectedShape; }
        else if (tool != Tool.None) role = tool;
        else return;
        (float min, float max, float increment) = SizeRange(role);
        float size = Math.Clamp(sizes[role] + step * increment, min, max);
        if (target != null)
        {
            // The shape's pixel size is divided by S, snapped to the increment grid and stepped.
            // At S = 1.5 with increment 2, a 15 px shape is 10 logical, and one notch up makes it
            // 12, stored as 18 px.
            size = Math.Clamp(MathF.Round(target.Size / S / increment) * increment + step * increment, min, max);
            ApplySize(target, size);
        }
        // The tool default follows the adjusted shape, so the next shape drawn starts at this
        // size.
        sizes[role] = size;
        ShowFlash($"{SizeName(role)}  {size:0.#} px");
        if (paletteOpen) InvalidateRect(paletteRect, Px(4));
    }

    private void ApplySize(Annotation target, float logical)
    {
        RectangleF before = ReferenceEquals(target, editing) ? EditorBox(editing) : target.Bounds;
        // Size changes are recorded for undo through PushUndoCoalesced only when the target is not
        // the text being edited.
        if (!ReferenceEquals(target, editing)) PushUndoCoalesced(target);
        target.Size = logical * S;
        RectangleF after = ReferenceEquals(target, editing) ? EditorBox(editing) : target.Bounds;
        // The union of the old and new bounds is repainted, so both shrinking and growing leave no
        // stale pixels.
        InvalidateRect(RectangleF.Union(before, after), Px(8));
    }

    private void RightClick()
    {
        // Each right-click backs out only the innermost open state. The overlay closes only when
        // none is left.
        if (findOpen) { CloseFind(); return; }
        if (aiMode.HasValue) { CloseAiPrompt(); return; }
        if (paletteOpen) { ClosePalette(); return; }
        if (editing != null) { CommitText(); return; }
        if (drag != DragMode.None) { CancelDrag(); return; }
        if (tool != Tool.None) { SetTool(Tool.None); return; }
        if (selectedShape != null) { SelectShape(null); return; }
        if (hasSel) { ClearSelection(); return; }
        CloseOverlay();
    }

    private void CancelDrag()
    {
        switch (drag)
        {
            case DragMode.Draw:
                if (drawing != null)
                {
                    RectangleF bounds = drawing.Bounds;
                    drawing = null;
                    InvalidateRect(bounds, Px(8));
                }
                break;
            case DragMode.MoveShape:
                // The shapes are rolled back only after a real move with a snapshot. Editor-frame
                // moves have none, so they keep their new place.
                if (dragMoved && dragSnapshot != null) Restore(dragSnapshot);
                movingShape = null;
                break;
            case DragMode.MoveSelection:
            case DragMode.Resize:
                sel = selAtStart;
                break;
            case DragMode.NewSelection:
                // A cancelled new selection brings back the selection that existed before the
                // press.
                sel = prevSel;
                hasSel = prevHasSel;
                break;
        }
        drag = DragMode.None;
        dragMoved = false;
        dragSnapshot = null;
        Capture = false;
        UpdateScale(false);
        UpdateView(true);
    }

    private void ClearSelection()
    {
        // The last painted frame is invalidated before the selection is dropped, so its chrome is
        // erased.
        InvalidateRect(lastFrame);
        CloseFind();
        hasSel = false;
        sel = Rectangle.Empty;
        SelectShape(null);
        ClosePalette();
        UpdateScale(false);
        // With no selection, the hover-window highlight is recomputed at once rather than waiting
        // for the next mouse move.
        UpdateHoverWindow();
        UpdateView(true);
    }

    private void UpdateHover(Point p)
    {
        // The checks run in the same priority as OnMouseDown, so the cursor always predicts what a
        // click would do.
        if (FindVisible && findRect.Contains(p))
        {
            SetHoverButton(null);
            // Find buttons only react while hits exist, which matches the disabled drawing in
            // DrawFind.
            int findButtonHit = findHits.Count > 0 ? FindButtonAt(p) : -1;
            if (findButtonHit != findHover) { findHover = findButtonHit; InvalidateRect(findRect, 2); }
            SetCursor(findButtonHit >= 0 ? Cursors.Hand : findFieldRect.Contains(p) ? Cursors.IBeam : Cursors.Default);
            return;
        }
        if (findHover != -1) { findHover = -1; InvalidateRect(findRect, 2); }
        if (findOpen && FindHitAt(p) >= 0)
        {
            SetHoverButton(null);
            SetCursor(Cursors.Hand);
            return;
        }
        if (AiOpen && aiRect.Contains(p))
        {
            SetHoverButton(null);
            int aiItem = AiHit(p);
            if (aiItem != aiHover) { aiHover = aiItem; InvalidateRect(aiRect, 2); }
            SetCursor(aiItem >= 0 ? Cursors.Hand : Cursors.Default);
            return;
        }
        if (aiHover != -1) { aiHover = -1; InvalidateRect(aiRect, 2); }
        ToolButton button = HitButton(p);
        SetHoverButton(button);
        if (paletteOpen && paletteRect.Contains(p))
        {
            SetPaletteHover(PaletteHit(p));
            SetCursor(Cursors.Default);
            return;
        }
        SetPaletteHover(-1);
        if (button != null || OnChrome(p)) { SetCursor(Cursors.Default); return; }
        if (!hasSel)
        {
            // Without a selection the hovered window is tracked, with a repaint only when it
            // changes.
            Rectangle? previousWindow = hoverWindow;
            UpdateHoverWindow();
            if (previousWindow != hoverWindow) UpdateView(true);
            SetCursor(Cursors.Cross);
            return;
        }
        int handle = HitHandle(p);
        if (handle >= 0) { SetCursor(HandleCursor(handle)); return; }
        if (editing != null && OnEditorFrame(editing, p)) { SetCursor(Cursors.SizeAll); return; }
        if (editing != null && EditorBox(editing).Contains(p)) { SetCursor(Cursors.IBeam); return; }
        if (tool == Tool.Text) { SetCursor(Cursors.IBeam); return; }
        if (tool == Tool.Marker && sel.Contains(p)) { SetCursor(MarkerCursor.For(color, S)); return; }
        if (tool != Tool.None) { SetCursor(Cursors.Cross); return; }
        if (HitShape(p) != null) { SetCursor(Cursors.Hand); return; }
        SetCursor(sel.Contains(p) ? Cursors.SizeAll : Cursors.Cross);
    }

    private void SetCursor(Cursor c)
    {
        // The cursor is assigned only when it differs, which avoids redundant cursor updates on
        // every move.
        if (Cursor != c) Cursor = c;
    }

    private void SetHoverButton(ToolButton b)
    {
        if (ReferenceEquals(b, hoverButton)) return;
        ToolButton previous = hoverButton;
        hoverButton = b;
        if (previous != null) InvalidateGroupOf(previous);
        if (b != null) InvalidateGroupOf(b);
        // Every hover change hides the tooltip and restarts its timer, so the tooltip appears only
        // after a delay over the new button.
        tooltipVisible = false;
        tooltipTimer.Stop();
        if (b != null) tooltipTimer.Start();
        // The animation starts at 0 only when animations are on and a button is hovered. Otherwise
        // it is already complete at 1 and the timer never starts.
        hoverAnim = SystemTheme.AnimationsEnabled && b != null ? 0f : 1f;
        if (hoverAnim < 1f) animTimer.Start();
        UpdateView(false);
    }

    private void AnimateHover()
    {
        // At 0.16 per tick the animation reaches 1 on the seventh tick (0.96, then clamped from
        // 1.12).
        hoverAnim = Math.Min(1f, hoverAnim + 0.16f);
        if (hoverButton != null) InvalidateGroupOf(hoverButton);
        if (hoverAnim >= 1f) animTimer.Stop();
    }

    private void HideTooltip()
    {
        tooltipTimer.Stop();
        if (!tooltipVisible) return;
        tooltipVisible = false;
        UpdateView(false);
    }

    private void SetPaletteHover(int i)
    {
        if (i == paletteHover) return;
        paletteHover = i;
        if (paletteOpen) InvalidateRect(paletteRect, 2);
    }

    private Annotation HitShape(Point p)
    {
        if (!sel.Contains(p)) return null;
        float tolerance = 5 * S;
        // Shapes are searched from last to first, so the topmost drawn shape wins. Nothing outside
        // the selection is ever hit.
        for (int i = shapes.Count - 1; i >= 0; i--)
        {
            if (shapes[i].Hit(p, tolerance)) return shapes[i];
        }
        return null;
    }

    private void SelectShape(Annotation shape)
    {
        if (ReferenceEquals(shape, selectedShape)) return;
        // Both the old and new selection's bounds are repainted with a margin, so the selection
        // frame moves cleanly.
        if (selectedShape != null) InvalidateRect(selectedShape.Bounds, Px(8));
        selectedShape = shape;
        if (shape != null) InvalidateRect(shape.Bounds, Px(8));
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (closing) return true;
        if (findOpen)
        {
            if (HandleFindKey(keyData)) return true;
            // Returning false when the query box has focus lets the box receive the key itself.
            if (findBox?.Focused == true) return false;        // the name/query box keeps its keys
        }
        if (aiMode.HasValue)
        {
            if (HandleAiKey(keyData)) return true;
            if (aiBox?.Focused == true) return false;          // the prompt box keeps its keys
        }
        // Text styling keys are offered first whenever TextTarget is set, and they are consumed if
        // handled.
        if (TextTarget != null && HandleTextStyleKey(keyData)) return true;
        if (editing != null)
        {
            if (HandleEditKey(keyData)) return true;
            // Escape/Ctrl+Enter commit the open text; everything else that has
            // a chord (copy, save, undo…) still reaches HandleShortcut below.
            if ((keyData & (Keys.Control | Keys.Alt)) == 0) return false;
        }
        // Scroll keys apply only while page has a value and no text is being edited.
        if (page.HasValue && editing == null && HandleScrollKey(keyData)) return true;
        if (HandleShortcut(keyData)) return true;
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        // Control characters are skipped here because Enter, Backspace and the like are handled in
        // HandleEditKey.
        if (editing == null || char.IsControl(e.KeyChar)) return;
        InsertText(e.KeyChar.ToString());
        e.Handled = true;
    }

    private bool HandleEditKey(Keys k)
    {
        TextShape t = editing;
        string s = t.Text;
        switch (k)
        {
            case Keys.Escape:
            case Keys.Control | Keys.Enter: CommitText(); return true;
            case Keys.Enter:
            case Keys.Shift | Keys.Enter: InsertText("\n"); return true;
            case Keys.Back:
                if (caret > 0) EditText(s.Remove(caret - 1, 1), caret - 1);
                return true;
            case Keys.Control | Keys.Back:
                // Whitespace before the caret is skipped first, then the word before it. In "hello
                // world  " with the caret at 13, the start moves to 11 and then 6, so "world  " is
                // removed and the caret lands at 6.
                int wordStart = caret;
                while (wordStart > 0 && char.IsWhiteSpace(s[wordStart - 1])) wordStart--;
                while (wordStart > 0 && !char.IsWhiteSpace(s[wordStart - 1])) wordStart--;
                if (wordStart < caret) EditText(s.Remove(wordStart, caret - wordStart), wordStart);
                return true;
            case Keys.Delete:
                if (caret < s.Length) EditText(s.Remove(caret, 1), caret);
                return true;
            case Keys.Left: MoveCaret(Math.Max(0, caret - 1)); return true;
            case Keys.Right: MoveCaret(Math.Min(s.Length, caret + 1)); return true;
            // The search starts one before the caret, so a caret just after a newline stays on its
            // own line. No newline gives −1 + 1 = 0. For "ab\ncd" with the caret at 5, the newline
            // is at 2 and the caret moves to 3.
            case Keys.Home: MoveCaret(caret == 0 ? 0 : s.LastIndexOf('\n', caret - 1) + 1); return true;
            case Keys.End:
                int lineEnd = s.IndexOf('\n', caret);
                MoveCaret(lineEnd < 0 ? s.Length : lineEnd);
                return true;
            case Keys.Up:
            case Keys.Down:
                PointF here = t.CaretPoint(caret);
                float nudge = k == Keys.Up ? -t.LineHeight : t.LineHeight;
                // The target point is half a line down from the caret point plus or minus one line
                // height, which aims at the middle of the neighbouring line.
                MoveCaret(t.IndexAt(new PointF(here.X, here.Y + t.LineHeight / 2 + nudge)));
                return true;
            case Keys.Control | Keys.V:
                // CRLF and lone CR are both turned into '\n', the only line break this editor
                // uses. A clipboard that can't be read (Mono fails on an owner that answers every
                // format with its text) leaves the text as it was.
                try { if (Clipboard.ContainsText()) InsertText(Clipboard.GetText().Replace("\r\n", "\n").Replace('\r', '\n')); }
                catch { /* unreadable clipboard */ }
                return true;
        }
        return false;
    }

    private void InsertText(string s)
    {
        // The caret ends just after the inserted text.
        EditText(editing.Text.Insert(caret, s), caret + s.Length);
    }

    private void EditText(string text, int newCaret)
    {
        RectangleF before = EditorBox(editing);
        editing.Text = text;
        caret = newCaret;
        RestartCaret();
        // The union of the editor box before and after the edit is repainted, so shrinking text
        // leaves no trail.
        InvalidateRect(RectangleF.Union(before, EditorBox(editing)), 3);
    }

    private void MoveCaret(int index)
    {
        // The caret is invalidated at both its old and new index, so neither spot shows a stale
        // caret.
        InvalidateCaret();
        caret = index;
        RestartCaret();
        InvalidateCaret();
    }

    private void RestartCaret()
    {
        // Restarting the blink timer keeps the caret solidly visible right after each edit or
        // move.
        caretOn = true;
        caretTimer.Stop();
        caretTimer.Start();
    }
}
