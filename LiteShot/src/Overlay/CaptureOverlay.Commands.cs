/*
 * The capture overlay's commands: the keyboard shortcuts, the size and palette model the tools
 * share, the outputs that turn the selection into an image and hand it on (clipboard, file, printer,
 * pin, text recognition, upload, share, AI), and the AI prompt panel. Every output renders the
 * selection first and closes the overlay after, because rendering applies the personal-info blurs,
 * which stop applying once the overlay is closing. Without the tray app (host null) the outputs
 * that need it only say so in a flash.
 */
using System.Drawing.Drawing2D;

namespace LiteShot.Overlay;

internal sealed partial class CaptureOverlay
{
    // --- shortcuts ------------------------------------------------------------

    /// <summary>
    /// Keys that reach the overlay after the find bar, AI panel, text style, text editor and
    /// scroll keys have passed on them. True when the key was used.
    /// </summary>
    private bool HandleShortcut(Keys k)
    {
        switch (k)
        {
            case Keys.Escape:
                // Backs out of a drag or the palette before it closes the overlay.
                if (drag != DragMode.None) CancelDrag();
                else if (paletteOpen) ClosePalette();
                else CloseOverlay();
                return true;
            case Keys.Control | Keys.Z: Undo(); return true;
            case Keys.Control | Keys.Y: Redo(); return true;
            case Keys.Control | Keys.A: SelectAll(); return true;
            case Keys.Control | Keys.F: OpenFind(); return true;
            case Keys.Delete or Keys.Back: DeleteSelectedShape(); return true;
            // Without a selection it takes the window under the cursor, or asks for an area.
            case Keys.S: StartScrollCapture(); return true;
            case Keys.C when ShowMagnifier:
                // The colour under the magnifier's crosshair, as the loupe shows it.
                Color c = shot.GetPixel(mouse.X, mouse.Y);
                string hex = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
                Clipboard.SetText(hex);
                ShowFlash("Copied " + hex);
                return true;
        }
        // Everything below acts on the selection.
        if (!hasSel) return false;
        switch (k)
        {
            case Keys.P: SetTool(Tool.Pen); return true;
            case Keys.L: SetTool(Tool.Line); return true;
            case Keys.A: SetTool(Tool.Arrow); return true;
            case Keys.R: SetTool(Tool.Rect); return true;
            case Keys.E: SetTool(Tool.Ellipse); return true;
            case Keys.M: SetTool(Tool.Marker); return true;
            case Keys.T: SetTool(Tool.Text); return true;
            case Keys.N: SetTool(Tool.Counter); return true;
            case Keys.B: SetTool(Tool.Pixelate); return true;
            case Keys.U: SetTool(Tool.BlurBrush); return true;
            case Keys.H: ToggleHidePersonal(); return true;
            case Keys.F: BlurFaces(); return true;
            case Keys.Control | Keys.C or Keys.Enter: DoCopy(); return true;
            case Keys.Control | Keys.S: DoSave(); return true;
            case Keys.Control | Keys.D: UploadLink(); return true;
            case Keys.Control | Keys.K: SearchImage(); return true;
            case Keys.Control | Keys.P: DoPrint(); return true;
            case Keys.Control | Keys.T: DoPin(); return true;
            case Keys.Control | Keys.Shift | Keys.C: DoOcr(); return true;
            case Keys.Control | Keys.Shift | Keys.A: AskAi(); return true;
            case Keys.Left or Keys.Right or Keys.Up or Keys.Down
              or Keys.Shift | Keys.Left or Keys.Shift | Keys.Right or Keys.Shift | Keys.Up or Keys.Shift | Keys.Down:
                bool shift = (k & Keys.Shift) != 0;
                Keys key = k & Keys.KeyCode;
                int dx = key == Keys.Left ? -1 : key == Keys.Right ? 1 : 0;
                int dy = key == Keys.Up ? -1 : key == Keys.Down ? 1 : 0;
                // A selected shape with no tool is nudged; nudges within a second are one undo step.
                if (!shift && selectedShape != null && tool == Tool.None)
                {
                    var shape = selectedShape;
                    RectangleF before = shape.Bounds;
                    PushUndoCoalesced(shape);
                    shape.Move(dx, dy);
                    InvalidateShape(before, shape.Bounds);
                    return true;
                }
                // Otherwise the selection moves, or with Shift its right and bottom edges do.
                sel = shift
                    ? Rectangle.Intersect(new Rectangle(sel.X, sel.Y, Math.Max(1, sel.Width + dx), Math.Max(1, sel.Height + dy)), client)
                    : ClampInside(new Rectangle(sel.X + dx, sel.Y + dy, sel.Width, sel.Height));
                UpdateScale(false);
                UpdateView(true);
                return true;
        }
        return false;
    }

    // --- size and palette model ---------------------------------------------------

    /// <summary>The last cell of the 7×2 colour grid, after the preset colours; it opens the
    /// colour dialog.</summary>
    private static int CustomColorIndex => Palette.Length;

    // The palette's padding, swatch cell and gap, scaled.
    private float PalPad => 12f * S;
    private float PalCell => 28f * S;
    private float PalGap => 6f * S;

    /// <summary>The widest status the find bar shows; its width is kept free in the field.</summary>
    private const string FindStatusSample = "888 of 888 related";

    /// <summary>A page is scanned for personal info in tiles this tall, each overlapping the next
    /// by PageTileOverlap rows.</summary>
    private const int PageTile = 3000, PageTileOverlap = 240;

    /// <summary>
    /// The tool whose size the palette and wheel change: the text being edited, else the selected
    /// shape's tool when no tool is active, else the active tool, else Pen.
    /// </summary>
    private Tool SizeTool =>
        editing != null ? Tool.Text
        : selectedShape != null && tool == Tool.None ? ToolOf(selectedShape)
        : tool != Tool.None ? tool
        : Tool.Pen;

    /// <summary>Logical sizes: stroke width, font px, disc diameter or effect strength. Text
    /// follows the size menu's 12 to 128 in steps of 4; the rest step by 2.</summary>
    private static (float Min, float Max, float Step) SizeRange(Tool t) => t switch
    {
        Tool.Text => (12f, 128f, 4f),
        Tool.Marker => (8f, 80f, 2f),
        Tool.Counter => (16f, 96f, 2f),
        Tool.Pixelate => (4f, 40f, 2f),
        Tool.BlurBrush => (8f, 120f, 2f),
        _ => (2f, 40f, 2f),
    };

    /// <summary>The palette's five size choices, ascending and inside SizeRange; the middle one
    /// is a tool's default size.</summary>
    private static float[] SizePresets(Tool t) => t switch
    {
        Tool.Text => [16f, 20f, 24f, 32f, 48f],
        Tool.Marker => [12f, 16f, 24f, 32f, 48f],
        Tool.Counter => [20f, 24f, 28f, 36f, 48f],
        Tool.Pixelate => [6f, 8f, 12f, 16f, 24f],
        Tool.BlurBrush => [16f, 24f, 32f, 48f, 72f],
        _ => [2f, 3f, 4f, 6f, 10f],
    };

    /// <summary>The tool that draws a shape, which keys its size; never None. A found blur counts
    /// as Pixelate, as its size is a strength too.</summary>
    private static Tool ToolOf(Annotation a) => a switch
    {
        StrokeShape s => s.Highlighter ? Tool.Marker : Tool.Pen,
        LineShape => Tool.Line,
        ArrowShape => Tool.Arrow,
        RectShape => Tool.Rect,
        EllipseShape => Tool.Ellipse,
        TextShape => Tool.Text,
        CounterShape => Tool.Counter,
        BlurBrushShape => Tool.BlurBrush,
        _ => Tool.Pixelate,
    };

    /// <summary>The name the size flash shows, as the tool's button is called.</summary>
    private static string SizeName(Tool t) => t switch
    {
        Tool.Rect => "Rectangle",
        Tool.Counter => "Step number",
        Tool.BlurBrush => "Blur brush",
        _ => t.ToString(),
    };

    /// <summary>The fill of a text field on glass, also its TextBox's BackColor, so opaque: light
    /// on light tones, else dark, so tone.Glyph reads on it.</summary>
    private static Color FieldColor(GlassTone tone) =>
        SystemTheme.HighContrast ? SystemColors.Window
        : tone.Bright ? Color.FromArgb(40, 40, 44)
        : tone.Light ? Color.FromArgb(250, 250, 252)
        : Color.FromArgb(44, 44, 48);

    // --- outputs ----------------------------------------------------------------

    /// <summary>
    /// The selection as an image: the capture with the shapes on it and no chrome. Commits the
    /// text being typed and waits for the personal-info scan, so it runs before CloseOverlay.
    /// </summary>
    private Bitmap RenderSelection()
    {
        CommitText();
        ApplyPrivacy(wait: true);
        Bitmap img = shot.Clone(sel, shot.PixelFormat);
        using (Graphics g = Graphics.FromImage(img))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Shapes are in canvas coordinates and read the untouched capture.
            g.TranslateTransform(-sel.X, -sel.Y);
            foreach (Annotation s in shapes) s.Draw(g, shot);
        }
        // A page is no place on the screen to reopen.
        if (!page.HasValue)
            host?.RememberRegion(new Rectangle(sel.X + virt.X, sel.Y + virt.Y, sel.Width, sel.Height));
        return img;
    }

    private void DoCopy()
    {
        using (Bitmap img = RenderSelection())
        {
            ImageOutput.CopyToClipboard(img);
            // The copy stands; a failed save is told in a flash, with the overlay left open.
            try { if (AppSettings.Current.AutoSaveCopies) ImageOutput.SaveToFolder(img); }
            catch (Exception e) { ShowFlash(e.Message); return; }
        }
        CloseOverlay();
    }

    private void DoSave()
    {
        string? path;
        using (Bitmap img = RenderSelection())
        {
            // A failed save is told in a flash, with the overlay left open.
            try { path = AppSettings.Current.AskWhereToSave ? ImageOutput.SaveWithDialog(this, img) : ImageOutput.SaveToFolder(img); }
            catch (Exception e) { ShowFlash(e.Message); return; }
        }
        // A cancelled dialog leaves the overlay open.
        if (path == null) return;
        host?.NotifySaved(path);
        CloseOverlay();
    }

    private void DoPin()
    {
        if (host == null) { ShowFlash("Pinning needs the tray app"); return; }
        Bitmap img = RenderSelection();
        // The pin opens where the selection shows on the screen.
        host.Pin(img, new Point(sel.X + virt.X, sel.Y + virt.Y - scrollY));
        CloseOverlay();
    }

    private void DoOcr()
    {
        if (host == null) { ShowFlash("Copying text needs the tray app"); return; }
        // The tray app reads the image, copies the text and disposes the image.
        host.Ocr(RenderSelection());
        CloseOverlay();
    }

    private void DoPrint()
    {
        bool printed;
        using (Bitmap img = RenderSelection()) printed = ImageOutput.Print(this, img);
        // A cancelled print dialog leaves the overlay open.
        if (printed) CloseOverlay();
    }

    private void DoUpload(UploadKind kind)
    {
        if (host == null) { ShowFlash("Uploading needs the tray app"); return; }
        Bitmap img = RenderSelection();
        if (AppSettings.Current.AutoSaveCopies) ImageOutput.SaveToFolder(img);
        // The tray app owns the image from here.
        host.Upload(img, kind, null);
        CloseOverlay();
    }

    /// <summary>A menu of the sites a link can be shared on, under the Share button; a choice
    /// uploads and opens that site's share page with the link.</summary>
    private void ShowShareMenu()
    {
        if (host is not { } app) { ShowFlash("Sharing needs the tray app"); return; }
        HideTooltip();
        var menu = NewMenu();
        foreach (var (name, url) in ShareTargets)
        {
            menu.Items.Add(new ToolStripMenuItem(name, null, (_, _) =>
            {
                if (closing) return;
                Bitmap img = RenderSelection();
                if (AppSettings.Current.AutoSaveCopies) ImageOutput.SaveToFolder(img);
                app.Upload(img, UploadKind.Share, url);
                CloseOverlay();
            }) { Padding = new Padding(2, 3, 2, 3) });
        }
        ModernMenuRenderer.Attach(menu);
        var b = shareButton.Bounds;
        menu.Show(this, new Point((int)b.Left, (int)b.Bottom + Px(6) - scrollY));
    }

    /// <summary>Opens the chat about the selection.</summary>
    private void AskAi()
    {
        if (host == null) { ShowFlash("Asking AI needs the tray app"); return; }
        host.AskAi(RenderSelection());
        CloseOverlay();
    }

    // --- AI prompt panel -----------------------------------------------------------

    // The panel's kind while it is open, its bounds, and the row or Go button under the mouse
    private AiKind? aiMode;
    private RectangleF aiRect, aiFieldRect, aiGoRect;
    private RectangleF[] aiRows = [];
    private int aiHover = -1;
    private TextBox? aiBox;
    private Font? aiFont;
    private string aiLayoutKey = "";

    private bool AiOpen => aiMode.HasValue && ChromeVisible;

    /// <summary>The open kind's suggestions: its two newest prompts, then the defaults.</summary>
    private List<string> AiRecent => aiMode is { } kind ? AiService.Suggestions(kind).ToList() : [];

    private void OpenAiPrompt(AiKind kind)
    {
        if (closing) return;
        // Other popups and an open text edit are closed so only the prompt takes input.
        CommitText();
        CloseFind();
        ClosePalette();
        HideTooltip();
        aiMode = kind;
        aiHover = -1;
        // The box is made once and reused; closing only hides it.
        if (aiBox == null)
        {
            aiBox = new TextBox { BorderStyle = BorderStyle.None, Visible = false };
            Controls.Add(aiBox);
            aiBox.Disposed += (_, _) => aiFont?.Dispose();
        }
        Native.SetCueBanner(aiBox, kind == AiKind.Edit ? "Describe the edit" : "Describe the video");
        aiBox.Text = "";
        aiBox.Visible = true;
        // forces a fresh layout
        aiLayoutKey = "";
        LayoutAi();
        UpdateView(force: true);
        aiBox.Focus();
    }

    private void CloseAiPrompt()
    {
        if (!aiMode.HasValue) return;
        aiMode = null;
        if (aiBox != null) aiBox.Visible = false;
        aiHover = -1;
        InvalidateRect(aiRect, Px(18f));   // shadows stick out past the panel
        // Focus is returned from the box to the form.
        Focus();
        UpdateView(force: true);
    }

    /// <summary>
    /// A glass panel beyond the action bar, centred on the button that opened it: the prompt
    /// field with Go beside it, then up to eight suggested prompts. Flipped to the bar's other side
    /// when it would leave the monitor.
    /// </summary>
    private void LayoutAi()
    {
        if (!aiMode.HasValue) return;
        var recent = AiRecent;
        // The layout is recomputed only when what it depends on changes.
        string key = $"{sel}|{S}|{actions.Bounds}|{scrollY}|{aiMode}|{recent.Count}";
        if (key == aiLayoutKey) return;
        aiLayoutKey = key;
        var b = MonitorAt(Center(sel));
        float pad = 10f * S, fieldH = 40f * S, rowH = 30f * S, gap = 6f * S;
        float goW = Ui.Measure("Go", smallFont).Width + 36f * S;
        int rows = Math.Min(8, recent.Count);
        float w = 440f * S;
        float h = pad * 2 + fieldH + (rows > 0 ? gap + rows * rowH : 0);
        var bar = actions.Bounds;
        var anchor = (aiMode == AiKind.Edit ? aiEditButton : aiVideoButton).Bounds;
        bool below = bar.Top >= sel.Bottom - 1f;
        float x = anchor.Left + anchor.Width / 2f - w / 2f;
        float y = below ? bar.Bottom + 12f * S : bar.Top - 12f * S - h;
        if (y + h > b.Bottom - 4) y = bar.Top - 12f * S - h;
        if (y < b.Top + 4) y = bar.Bottom + 12f * S;
        x = Math.Clamp(x, b.Left + 4f, Math.Max(b.Left + 4f, b.Right - w - 4f));
        y = Math.Clamp(y, b.Top + 4f, Math.Max(b.Top + 4f, b.Bottom - h - 4f));
        aiRect = new RectangleF(MathF.Round(x), MathF.Round(y), MathF.Ceiling(w), MathF.Ceiling(h));
        aiFieldRect = new RectangleF(aiRect.X + pad, aiRect.Y + pad, w - pad * 3 - goW, fieldH);
        aiGoRect = new RectangleF(aiFieldRect.Right + pad, aiFieldRect.Y, goW, fieldH);
        aiRows = new RectangleF[rows];
        for (int i = 0; i < rows; i++)
            aiRows[i] = new RectangleF(aiRect.X + pad, aiFieldRect.Bottom + gap + i * rowH, w - pad * 2, rowH);

        if (aiBox == null) return;
        // As in LayoutFind: the old font is disposed only once the box has the new one.
        var f = Ui.MakeFont((AppSettings.Current.BrightMode ? 15.5f : 14.5f) * S);
        aiBox.Font = f;
        aiFont?.Dispose();
        aiFont = f;
        var tone = glass.ToneAt(aiRect, sel);
        aiBox.BackColor = FieldColor(tone);
        aiBox.ForeColor = tone.Glyph;
        int boxH = aiBox.PreferredHeight;
        // After the kind's icon inside the field; Y has scrollY taken off.
        float left = 40f * S;
        aiBox.SetBounds((int)(aiFieldRect.X + left),
            (int)(aiFieldRect.Y + (aiFieldRect.Height - boxH) / 2f) - scrollY,
            (int)(aiFieldRect.Width - left - 14f * S), boxH);
    }

    private void DrawAi(Graphics g)
    {
        GlassTone tone = glass.ToneAt(aiRect, sel);
        glass.Draw(g, aiRect, 18f * S, sel, tone, S, true);

        bool typing = aiBox?.Focused == true;
        using (GraphicsPath field = Ui.RoundRect(aiFieldRect, aiFieldRect.Height / 2))
        {
            using SolidBrush fill = new(FieldColor(tone));
            g.FillPath(fill, field);
            using Pen rim = new(typing ? (tone.Bright ? tone.On : SystemTheme.Accent) : Ui.WithAlpha(tone.Glyph, 50), typing ? 2 * S : 1);
            g.DrawPath(rim, field);
        }
        float icon = 18f * S;
        Icons.Draw(g, new RectangleF(aiFieldRect.X + 14f * S, aiFieldRect.Y + (aiFieldRect.Height - icon) / 2, icon, icon),
            tone.Glyph, aiMode == AiKind.Video ? Icons.Video : Icons.Sparkles, tone.Bright ? 2.3f : 1.8f);

        // Go: a pill in the "on" colour, brighter while hovered.
        using (GraphicsPath go = Ui.RoundRect(aiGoRect, aiGoRect.Height / 2))
        using (SolidBrush fill = new(Ui.WithAlpha(tone.On, aiHover == aiRows.Length ? 255 : 215)))
            g.FillPath(fill, go);
        Ui.DrawTextCentered(g, "Go", smallFont, tone.OnGlyph, aiGoRect);

        var recent = AiRecent;
        using var format = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter, LineAlignment = StringAlignment.Center };
        using var ink = new SolidBrush(tone.Glyph);
        for (int i = 0; i < aiRows.Length && i < recent.Count; i++)
        {
            RectangleF row = aiRows[i];
            if (aiHover == i)
            {
                using GraphicsPath wash = Ui.RoundRect(row, 8f * S);
                using SolidBrush hover = new(tone.Hover);
                g.FillPath(hover, wash);
            }
            g.DrawString(recent[i], smallFont, ink, RectangleF.Inflate(row, -12f * S, 0), format);
        }
    }

    /// <summary>A recent row's index, then rows.Length for Go, -1 for neither.</summary>
    private int AiHit(Point p)
    {
        for (int i = 0; i < aiRows.Length; i++)
            if (aiRows[i].Contains(p)) return i;
        return aiGoRect.Contains(p) ? aiRows.Length : -1;
    }

    private void AiClick(Point p)
    {
        int hit = AiHit(p);
        if (hit == aiRows.Length) { RunAiPrompt(); return; }
        if (hit >= 0 && aiBox != null)
        {
            // A recent prompt fills the box, to run as it is or edit first.
            aiBox.Text = AiRecent[hit];
            aiBox.SelectionStart = aiBox.TextLength;
        }
        aiBox?.Focus();                      // the box loses it when the panel is clicked
    }

    private bool HandleAiKey(Keys k)
    {
        switch (k)
        {
            case Keys.Escape: CloseAiPrompt(); return true;
            case Keys.Enter: RunAiPrompt(); return true;
            case Keys.Up or Keys.Down:
                // Steps through the recent prompts, putting each in the box.
                if (aiRows.Length == 0 || aiBox == null) return false;
                int next = aiHover < 0 || aiHover >= aiRows.Length
                    ? (k == Keys.Down ? 0 : aiRows.Length - 1)
                    : Math.Clamp(aiHover + (k == Keys.Down ? 1 : -1), 0, aiRows.Length - 1);
                aiHover = next;
                aiBox.Text = AiRecent[next];
                aiBox.SelectionStart = aiBox.TextLength;
                InvalidateRect(aiRect, 2);
                return true;
        }
        return false;
    }

    /// <summary>
    /// Runs the prompt in the box: it goes to the front of its kind's recent prompts, then the
    /// tray app edits or animates the selection. An empty box makes a video with the default
    /// prompt; an edit needs words.
    /// </summary>
    private void RunAiPrompt()
    {
        if (aiMode is not { } kind || aiBox == null) return;
        string prompt = aiBox.Text.Trim();
        if (prompt.Length > 0) AiService.RememberPrompt(kind, prompt);
        else if (kind == AiKind.Video) prompt = AiService.DefaultVideoPrompt;
        else return;
        if (host == null) { ShowFlash("AI needs the tray app"); return; }
        // The tray app owns the image from here.
        host.RunAi(RenderSelection(), kind, prompt);
        CloseOverlay();
    }
}
