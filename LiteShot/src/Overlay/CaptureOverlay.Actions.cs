/*
 * Lays out, hit-tests and paints the colour-and-size picker, adds the automatic personal-info and
 * face blurs, and draws the brush-size cursor ring. The picker uses one indexing scheme: indices
 * below 100 are colour swatches in a seven-wide grid, and 100 upward are size presets on the
 * bottom row. LayoutPalette must set paletteRect before PaletteCell, PaletteHit or DrawPalette
 * read it. The privacy scan runs as a background task started by StartPrivacyScan, and
 * ApplyPrivacy applies its result once on the UI thread, guarded by privacyApplied. Both kinds of
 * found blur go through AddShapes, which records undo and patches any snapshot taken mid-gesture.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

#nullable enable

namespace LiteShot.Overlay;

// ============================================================
// The colour palette, privacy tools, face blurring and the brush cursor
// ============================================================
internal sealed partial class CaptureOverlay
{
    #region Palette

    /// <summary>
    /// Sits outside the toolbar on the toolbar's open side, so the picker
    /// grows away from the capture. That side is the toolbar's current
    /// one — it already swaps to whichever side has room. For text it sits
    /// beyond the text bar, flipped if that's off the screen, and nudged
    /// inside from either edge.
    /// </summary>
    private void LayoutPalette()
    {
        // The width fits seven swatch columns with six gaps between them. The height fits two
        // colour rows plus the size row, plus a 12*S spacer that PaletteCell also adds before the
        // size row and DrawPalette splits with a divider.
        float w = PalPad * 2 + 7 * PalCell + 6 * PalGap;
        float h = PalPad * 2 + 3 * PalCell + 2 * PalGap + 12 * S;   // 3 rows, with a gap before sizes
        // The monitor is picked by the selection's centre, so every clamp below keeps the picker
        // on the capture's screen.
        Rectangle screen = MonitorAt(Center(sel));
        // With no explicit anchor the picker hangs off the toolbar's Color button.
        RectangleF a = (paletteAnchor ?? colorButton).Bounds;

        float x, y;

        if (paletteAnchor == textColorButton)
        {
            RectangleF tb = textBar.Bounds;
            // True when the text bar's bottom sits at or above its anchor's top (1 px slack),
            // meaning the bar is above the text, so the picker stacks further above it.
            bool above = tb.Bottom <= textBar.Anchor.Top + 1;
            x = a.Left + a.Width / 2 - w / 2;
            y = above ? tb.Top - 12 * S - h : tb.Bottom + 12 * S;
            // If the preferred side runs off the top, flip below; if that then runs off the
            // bottom, flip back above, so when neither fits the picker ends up above.
            if (y < screen.Top + 4) y = tb.Bottom + 12 * S;
            if (y + h > screen.Bottom - 4) y = tb.Top - 12 * S - h;
            // Math.Max keeps the upper bound from dropping below the lower one on a screen
            // narrower than the picker, because Math.Clamp throws when max is less than min.
            x = Math.Clamp(x, screen.Left + 4, Math.Max(screen.Left + 4, screen.Right - w - 4));
        }
        else
        {
            RectangleF t = tools.Bounds;
            // A toolbar whose left edge is at or past the selection's right edge is on the right
            // side, so the picker goes further right; otherwise it goes to the toolbar's left.
            x = t.Left >= sel.Right - 1 ? t.Right + 12 * S : t.Left - 12 * S - w;
            if (x + w > screen.Right - 4) x = t.Left - 12 * S - w;
            if (x < screen.Left + 4) x = t.Right + 12 * S;
            // Vertically centred on the anchor button and held 8*S inside the screen, with the
            // same Math.Max guard against a too-short screen.
            y = Math.Clamp(a.Top + a.Height / 2 - h / 2, screen.Top + 8 * S, Math.Max(screen.Top + 8 * S, screen.Bottom - h - 8 * S));
        }

        // The position is rounded and the size rounded up, so edges land on whole pixels without
        // shrinking the panel.
        paletteRect = new RectangleF(MathF.Round(x), MathF.Round(y), MathF.Ceiling(w), MathF.Ceiling(h));
    }

    /// <summary>
    /// Indices below 100 map to the colour grid: for example i = 9 gives row 1, column 2. Indices
    /// from 100 map to the size row: 102 is the third cell, placed below two colour rows and the
    /// 12*S spacer.
    /// </summary>
    private RectangleF PaletteCell(int i)
    {
        if (i < 100)
        {
            int row = i / 7, col = i % 7;
            return new RectangleF(paletteRect.X + PalPad + col * (PalCell + PalGap), paletteRect.Y + PalPad + row * (PalCell + PalGap), PalCell, PalCell);
        }
        int s = i - 100;
        float y = paletteRect.Y + PalPad + 2 * (PalCell + PalGap) + 12 * S;
        return new RectangleF(paletteRect.X + PalPad + s * (PalCell + PalGap), y, PalCell, PalCell);
    }

    /// <summary>
    /// Each cell is grown by half a gap on every side, so the gaps between cells still hit a
    /// neighbour. Colours are tested first, then the five size cells, and -1 means no cell.
    /// </summary>
    private int PaletteHit(Point p)
    {
        for (int i = 0; i <= CustomColorIndex; i++)
        {
            if (RectangleF.Inflate(PaletteCell(i), PalGap / 2, PalGap / 2).Contains(p)) return i;
        }
        for (int i = 0; i < 5; i++)
        {
            if (RectangleF.Inflate(PaletteCell(100 + i), PalGap / 2, PalGap / 2).Contains(p)) return 100 + i;
        }
        return -1;
    }

    private void DrawPalette(Graphics g)
    {
        // The tone is sampled from what lies under the panel, so ring and glyph colours contrast
        // with that backdrop.
        GlassTone tone = glass.ToneAt(paletteRect, sel);
        glass.Draw(g, paletteRect, 22 * S, sel, tone, S, true);

        // the last swatch opens the native colour picker
        for (int i = 0; i <= CustomColorIndex; i++)
        {
            RectangleF cell = PaletteCell(i);
            float grow = paletteHover == i ? 2 * S : 0;
            // A swatch normally sits 2*S inside its cell; a hovered one grows to fill the whole
            // cell.
            RectangleF r = RectangleF.Inflate(cell, grow - 2 * S, grow - 2 * S);
            if (i < Palette.Length)
            {
                using (var b = new SolidBrush(Palette[i])) g.FillEllipse(b, r);
                using (var pen = new Pen(Color.FromArgb(60, 0, 0, 0))) g.DrawEllipse(pen, r);
                // Compared by ARGB value, because Color equality also weighs how the colour was
                // created, not just its channels.
                if (Palette[i].ToArgb() == color.ToArgb())
                    using (var pen = new Pen(tone.Glyph, 2 * S)) g.DrawEllipse(pen, RectangleF.Inflate(cell, 2 * S, 2 * S));
            }
            else
            {
                // Indices past the preset colours draw the custom swatch: a rainbow disc with a
                // white plus sign.
                using (var rainbow = new LinearGradientBrush(RectangleF.Inflate(r, 1, 1), Color.Red, Color.Blue, 45))
                {
                    rainbow.InterpolationColors = new ColorBlend
                    {
                        Colors = [Color.FromArgb(255, 59, 48), Color.FromArgb(255, 204, 0), Color.FromArgb(52, 199, 89),
                                  Color.FromArgb(10, 132, 255), Color.FromArgb(175, 82, 222)],
                        Positions = [0, 0.25f, 0.5f, 0.75f, 1],
                    };
                    g.FillEllipse(rainbow, r);
                }
                Icons.Draw(g, RectangleF.Inflate(r, -r.Width * 0.22f, -r.Height * 0.22f), Color.White,
                    (gg, pen, _) => { gg.DrawLine(pen, 12, 5, 12, 19); gg.DrawLine(pen, 5, 12, 19, 12); }, 3);
                // The custom swatch gets the selection ring only when the current colour matches
                // none of the presets.
                if (Array.FindIndex(Palette, p => p.ToArgb() == color.ToArgb()) < 0)
                    using (var pen = new Pen(tone.Glyph, 2 * S)) g.DrawEllipse(pen, RectangleF.Inflate(cell, 2 * S, 2 * S));
            }
        }

        // Exactly midway between the bottom of the second colour row (PalPad + 2*(PalCell+PalGap)
        // − PalGap) and the top of the size row (PalPad + 2*(PalCell+PalGap) + 12*S).
        float divider = paletteRect.Y + PalPad + 2 * (PalCell + PalGap) + 6 * S - PalGap / 2;
        using (var pen = new Pen(Ui.WithAlpha(tone.Glyph, 40)))
            g.DrawLine(pen, paletteRect.X + PalPad, divider, paletteRect.Right - PalPad, divider);

        Tool szTool = SizeTool;
        // The presets and the current value both come from the tool whose size the picker
        // controls, so the highlighted dot follows that tool.
        float[] presets = SizePresets(szTool);
        float current = sizes[szTool];
        for (int i = 0; i < presets.Length; i++)
        {
            RectangleF cell = PaletteCell(100 + i);
            // Sizes are floats, so a preset counts as selected within 0.01 rather than by exact
            // equality.
            bool on = Math.Abs(presets[i] - current) < 0.01f;
            if (on || paletteHover == 100 + i)
                using (var brush = new SolidBrush(on ? Ui.WithAlpha(tone.Glyph, 46) : tone.Hover))
                    g.FillEllipse(brush, cell);
            // The dot grows 3.4*S per preset. At S = 1 the diameters are 4, 7.4, 10.8 and so on,
            // so the dots show relative size, not the real stroke width.
            float d = 4 * S + i * 3.4f * S;
            using (var brush = new SolidBrush(tone.Glyph))
                g.FillEllipse(brush, cell.X + (cell.Width - d) / 2, cell.Y + (cell.Height - d) / 2, d, d);
        }
        // One decimal at most: 2.5 gives "2.5 px", and 4 gives "4 px".
        string label = $"{current:0.#} px";
        SizeF ls = Ui.Measure(label, smallFont);
        RectangleF last = PaletteCell(104);
        // Right-aligned against the panel's inner edge and vertically centred on the size row, to
        // the right of the preset dots.
        Ui.DrawText(g, label, smallFont, tone.Secondary, new PointF(paletteRect.Right - PalPad - ls.Width, last.Y + (last.Height - ls.Height) / 2));
    }

    /// <summary>
    /// The Color button: a dot of the current colour inside a white ring.
    /// </summary>
    private void PaintColorButton(Graphics g, RectangleF r, GlassTone tone)
    {
        // The dot is inset 1.5*S so the white ring's 2*S stroke stays inside the button bounds.
        RectangleF d = RectangleF.Inflate(r, -1.5f * S, -1.5f * S);
        using (var b = new SolidBrush(color)) g.FillEllipse(b, d);
        using (var pen = new Pen(Color.White, 2 * S)) g.DrawEllipse(pen, d);
        // a thin dark ring makes white clear on white
        using (var pen = new Pen(Color.FromArgb(80, 0, 0, 0))) g.DrawEllipse(pen, RectangleF.Inflate(d, 1.5f * S, 1.5f * S));
    }
    #endregion

    #region Privacy

    /// <summary>
    /// Read from the settings on every use, so a toggle takes effect at once.
    /// </summary>
    private static bool HidingPersonal => AppSettings.Current.HidePersonalInfo;

    /// <summary>
    /// Start matching the screen (or page) against the keyword list now,
    /// so the blur is ready by the time it's shown.
    /// </summary>
    private void StartPrivacyScan()
    {
        // At most one scan per overlay; ToggleHidePersonal reuses a finished scan instead of
        // starting another.
        if (!HidingPersonal || privacyScan != null) return;

        // Copied into a new list so the background task works from the keywords as they are now.
        List<string> keywords = AppSettings.Current.RedactKeywords.ToList();
        if (page.HasValue)
        {
            // A page is already many small tiles; matching happens per tile.
            privacyScan = ScanPage(keywords);
        }
        else
        {
            // The captured bitmap is also what Draw paints, so matching on OCR
            // worker threads races GDI+ on the UI thread. Hand them a clone.
            Bitmap copy = shot.Clone(new Rectangle(Point.Empty, shot.Size), shot.PixelFormat);
            // The using statement disposes the clone on the worker when matching finishes, whether
            // it succeeds or throws.
            privacyScan = Task.Run(async () => { using (copy) return await PersonalInfo.FindAsync(copy, keywords, true).ConfigureAwait(false); });
        }

        // Once the scan lands, apply it on the UI thread.
        privacyScan.ContinueWith(_ =>
        {
            // The continuation runs whatever the scan's outcome, and ApplyPrivacy sorts out
            // success or failure. BeginInvoke needs a live handle, hence the check.
            try { if (!closing && IsHandleCreated) BeginInvoke(new Action(() => ApplyPrivacy(false))); }
            catch (InvalidOperationException) { }   // the window went away between the check and the BeginInvoke
        }, TaskScheduler.Default);
    }

    /// <param name="wait">
    /// Block up to ten seconds for a scan that hasn't finished, and say
    /// nothing about the result.
    /// </param>
    private void ApplyPrivacy(bool wait)
    {
        // privacyApplied makes each scan result apply once; ToggleHidePersonal clears it to allow
        // reapplying.
        if (!HidingPersonal || privacyScan == null || privacyApplied || closing) return;
        if (!privacyScan.IsCompleted)
        {
            if (!wait) return;   // arrives by itself in a moment; don't lose the click
            // A faulted scan's exception is swallowed here and caught below by
            // IsCompletedSuccessfully.
            try { privacyScan.Wait(TimeSpan.FromSeconds(10)); } catch { }
            // On timeout privacyApplied stays false, so the continuation can still apply the
            // result when it arrives.
            if (!privacyScan.IsCompleted) return;
        }
        // Set before the success check, so a failed scan is reported once and not retried.
        privacyApplied = true;
        // Repainted whatever the scan found, or when it failed, so the button leaves its pending
        // look.
        InvalidateRect(hidePersonalButton.Bounds, 3);

        if (!privacyScan.IsCompletedSuccessfully)
        {
            if (!wait) ShowFlash("Couldn't look for personal info");
            return;
        }
        List<BlurShape> found = privacyScan.Result.Select(PersonalInfo.BlurFor).ToList();
        if (found.Count == 0)
            return;
        // Inserted at the front of the shape list, so hand-drawn annotations stay on top of the
        // automatic blurs.
        AddShapes(found, underneath: true);

        if (!wait)
        {
            // Only blurs touching the selection are counted; with no selection nothing is
            // announced.
            int inView = hasSel ? found.Count(b => Rectangle.Round(b.Rect).IntersectsWith(sel)) : 0;
            if (inView > 0) ShowFlash(inView == 1 ? "Hid 1 personal detail" : $"Hid {inView} personal details");
        }
    }

    /// <summary>
    /// Switches hiding personal info on or off and remembers it. Only
    /// removes its own blurs — anything drawn by hand stays.
    /// </summary>
    private void ToggleHidePersonal()
    {
        if (closing) return;
        // Any text being typed is committed before the toggle can push undo or remove shapes.
        CommitText();

        AppSettings s = AppSettings.Current;
        s.HidePersonalInfo = !s.HidePersonalInfo;
        s.Save();
        InvalidateRect(hidePersonalButton.Bounds, 3);

        if (s.HidePersonalInfo)
        {
            // Cleared so a scan that already finished can be applied again.
            privacyApplied = false;
            if (privacyScan == null) StartPrivacyScan();   // toggled on after entry; start now
            // Apply now if the scan is done; otherwise it applies itself when it lands.
            if (privacyScan!.IsCompleted) ApplyPrivacy(false);
            else ShowFlash("Hiding personal info…");
        }
        else
        {
            // Automatic blurs are told apart by their Auto flag, so blurs drawn by hand are never
            // removed.
            List<BlurShape> auto = shapes.OfType<BlurShape>().Where(b => b.Auto).ToList();
            if (auto.Count > 0)
            {
                // Undo is pushed only when something is actually removed.
                PushUndo();
                shapes.RemoveAll(a => a is BlurShape b && b.Auto);
                // Drops the selection if it pointed at a removed blur.
                if (selectedShape is BlurShape b && b.Auto) selectedShape = null;
                if (hasSel) InvalidateRect(Rectangle.Inflate(sel, 4, 4));
            }
            // Let it turn on again this capture.
            privacyApplied = false;
            ShowFlash("Personal info shown · blur anything by hand with U");
        }
    }
    #endregion

    #region Faces

    /// <summary>
    /// Finds faces inside the selection and drops a blur oval over each.
    /// Asynchronous: the detector runs on a thread.
    ///
    /// The found rectangles are in crop coordinates; they're translated
    /// into overlay coordinates both to hit‑test against existing ovals
    /// and to store.
    /// </summary>
    private async void BlurFaces()
    {
        // findingFaces blocks a second detection while one is running and also drives the button's
        // look.
        if (!hasSel || closing || findingFaces) return;
        CommitText();
        findingFaces = true;
        InvalidateRect(blurFacesButton.Bounds, 3);

        // The selection is copied now, because sel can change during the await and the offsets
        // below must match the crop.
        Rectangle area = sel;
        // The detector runs on a thread; the UI thread keeps drawing the
        // screenshot, so it gets its own copy of the selection.
        Bitmap crop = shot.Clone(area, shot.PixelFormat);
        List<Rectangle> found;
        // The crop is disposed on the worker once detection ends, whether it succeeds or throws.
        try { found = await Task.Run(async () => { using (crop) return await FaceFinder.FindAsync(crop).ConfigureAwait(false); }); }
        catch (Exception ex)
        {
            findingFaces = false;
            // A NotSupportedException carries a message meant for the user; any other failure gets
            // a generic one.
            if (!closing) { InvalidateRect(blurFacesButton.Bounds, 3); ShowFlash(ex is NotSupportedException ? ex.Message : "Couldn't look for faces"); }
            return;
        }
        findingFaces = false;
        // The overlay may have closed while detection ran.
        if (closing || IsDisposed) return;
        InvalidateRect(blurFacesButton.Bounds, 3);

        // A face that already has a blur oval on it (say, an earlier click)
        // shouldn't get a second one stacked on top.
        List<RectangleF> existing = shapes.OfType<BlurShape>().Where(b => b.Oval).Select(b => b.Rect).ToList();
        // Faces move from crop to overlay coordinates, and any that overlaps an existing oval by
        // more than half is dropped. For example, a 100×100 face beside a 100×100 oval shifted 30
        // px gives 70×100 / 10000 = 0.7, so it is skipped.
        List<BlurShape> added = found.Select(f => new Rectangle(f.X + area.X, f.Y + area.Y, f.Width, f.Height))
            .Where(f => !existing.Any(e => Overlap(e, f) > 0.5f))
            .Select(f => new BlurShape { A = f.Location, B = new PointF(f.Right, f.Bottom), Oval = true, Size = 20, Color = color })
            .ToList();

        // Checked after filtering so the two messages can tell "nothing found" apart from "all
        // already blurred".
        if (found.Count == 0) { ShowFlash("No faces found"); return; }
        if (added.Count == 0) { ShowFlash("Those faces are already blurred"); return; }
        AddShapes(added);
        ShowFlash(added.Count == 1 ? "Blurred 1 face" : $"Blurred {added.Count} faces");
    }
    #endregion

    #region Brush cursor

    /// <summary>
    /// The area the painting cursor covers — the marker's or blur brush's
    /// live size.
    /// </summary>
    private Rectangle BrushCursorRect()
    {
        // Only the marker and the blur brush show a ring, and only inside the selection.
        bool paints = tool is Tool.Marker or Tool.BlurBrush;
        bool on = paints && hasSel && sel.Contains(mouse);
        // Hidden during any drag other than drawing, such as moving or resizing.
        if (on) on = (drag is DragMode.None or DragMode.Draw);
        if (!on) return Rectangle.Empty;
        float d = LiveSize(tool) / 2;
        // This rectangle is both the repaint region and the visibility test DrawBrushCursor uses.
        return Ui.Outer(new RectangleF(mouse.X - d, mouse.Y - d, d * 2, d * 2), 3);
    }

    private void UpdateBrushCursor()
    {
        Rectangle now = BrushCursorRect();
        // Nothing is repainted when the ring hasn't moved. Otherwise both the old and new areas
        // are invalidated, so the old ring is erased.
        if (now == lastBrush) return;
        InvalidateRect(lastBrush);
        InvalidateRect(now);
        lastBrush = now;
    }

    /// <summary>
    /// A ring at exactly the brush's size, dark and light so it shows on
    /// anything; the marker also previews its translucent dot.
    /// </summary>
    private void DrawBrushCursor(Graphics g)
    {
        Rectangle area = BrushCursorRect();
        if (area.IsEmpty) return;
        float d = LiveSize(tool);
        RectangleF ring = new(mouse.X - d / 2, mouse.Y - d / 2, d, d);
        // The translucent marker dot shows only while hovering, not while a stroke is being drawn.
        if (tool == Tool.Marker && drag == DragMode.None)
            using (var fill = new SolidBrush(Color.FromArgb(105, color))) g.FillEllipse(fill, ring);
        using (var back = new Pen(Color.FromArgb(120, 0, 0, 0), 3))
        using (var front = new Pen(Color.FromArgb(235, 255, 255, 255), 1.4f))
        {
            // A 3 px dark stroke under a 1.4 px light stroke keeps the ring visible on both light
            // and dark content.
            g.DrawEllipse(back, ring);
            g.DrawEllipse(front, ring);
        }
    }
    #endregion

    /// <summary>
    /// Returns intersection area over the smaller rectangle's area, so it is 1 when one rectangle
    /// contains the other and 0 when they don't touch.
    /// </summary>
    private static float Overlap(RectangleF a, RectangleF b)
    {
        RectangleF i = RectangleF.Intersect(a, b);
        return i.IsEmpty ? 0 : i.Width * i.Height / Math.Min(a.Width * a.Height, b.Width * b.Height);
    }

    // ============================================================
    // Shapes that appear without being drawn
    //
    // Found blurs and faces also go into any snapshot taken mid-gesture,
    // so rolling that gesture back doesn't lose them.
    // ============================================================
    private void AddShapes(IReadOnlyList<Annotation> added, bool underneath = false)
    {
        // A single undo step covers the whole batch.
        PushUndo();
        if (underneath) shapes.InsertRange(0, added);
        else shapes.AddRange(added);
        // Each snapshot is null when no gesture is in progress. Clones are stored so a restored
        // snapshot doesn't share objects with the live list.
        foreach (var snap in new List<Annotation>?[] { editSnapshot, dragSnapshot })
            if (snap != null)
            {
                // Snapshots keep the same front-or-back order as the live list.
                if (underneath) snap.InsertRange(0, added.Select(a => a.Clone()));
                else snap.AddRange(added.Select(a => a.Clone()));
            }
        if (hasSel) InvalidateRect(Rectangle.Inflate(sel, 4, 4));
    }
}
