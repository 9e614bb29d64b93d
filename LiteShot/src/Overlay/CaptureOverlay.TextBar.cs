/*
 * Builds and runs the text-styling ribbon of the capture overlay: its buttons, where it sits, the
 * font and size menus, and the faces it paints. Every button, key and menu choice ends in
 * ApplyTextStyle, StepTextSize or SetTextSize, which change the text shape in TextTarget when
 * there is one, or else only the remembered style that the next text starts from. The painters
 * read StyleSource, so the ribbon shows the same values those calls just changed. After any change
 * the code repaints the ribbon's bounds and calls UpdateView. It also holds the color tables, the
 * share services, the tool and action button factories, and thin entry points for upload and AI
 * prompts.
 */
using System.Drawing.Drawing2D;
using LiteShot.Core;

namespace LiteShot.Overlay;

/// <summary>Drag a region, pick a tool, annotate, then copy, save or share.</summary>
internal sealed partial class CaptureOverlay : Form
{
    // Colors for marking find results.
    private static readonly Color FindYellow = Color.FromArgb(0xFF, 0xD6, 0x0A);
    private static readonly Color FindOrange = Color.FromArgb(0xFF, 0x95, 0x00);
    /// <summary>
    /// The find-marking colors and the palette are plain ARGB values with full alpha.
    /// </summary>
    private static readonly Color FindBlue = Color.FromArgb(0x0A, 0x84, 0xFF);

    // Services a shared link can be opened on; {0} takes the link.
    private static readonly (string Name, string Url)[] ShareTargets =
    {
        ("X (Twitter)", "https://twitter.com/intent/tweet?url={0}"),
        ("Facebook", "https://www.facebook.com/sharer/sharer.php?u={0}"),
        ("Reddit", "https://www.reddit.com/submit?url={0}"),
        ("Pinterest", "https://pinterest.com/pin/create/button/?url={0}&media={0}"),
        ("VK", "https://vk.com/share.php?url={0}"),
        ("Email", "mailto:?subject=Screenshot&body={0}")
    };

    // The annotation colors on offer.
    private static readonly Color[] Palette =
    {
        Color.FromArgb(0xFF, 0x3B, 0x30), Color.FromArgb(0xFF, 0x95, 0x00),
        Color.FromArgb(0xFF, 0xCC, 0x00), Color.FromArgb(0x34, 0xC7, 0x59),
        Color.FromArgb(0x00, 0xC7, 0xBE), Color.FromArgb(0x0A, 0x84, 0xFF),
        Color.FromArgb(0xAF, 0x52, 0xDE), Color.FromArgb(0xFF, 0x2D, 0x92),
        Color.FromArgb(0xA2, 0x84, 0x5E), Color.White,
        Color.FromArgb(0xC7, 0xC7, 0xCC), Color.FromArgb(0x8E, 0x8E, 0x93),
        Color.Black
    };

    // The text sizes the size menu offers.
    private static readonly int[] FontSizeMenu = { 12, 14, 16, 18, 20, 24, 28, 32, 40, 48, 64, 80, 96, 128 };

    // --- Text styling -----------------------------------------------------------

    /// <summary>The ribbon that shows while the tool is on: what the next text will look
    /// like, and what selecting one has turned it into. It holds the same buttons;
    /// selection only decides what they act on.</summary>
    private Toolbar BuildTextBar()
    {
        // Built first so its own OnClick can pass it to TogglePalette as the anchor; the lambda
        // runs only after assignment, which is why the null-forgiving operator holds.
        textColorButton = new ToolButton
        {
            Tip = "Text color", Label = "Color",
            OnClick = () => TogglePalette(textColorButton!),
            CustomPaint = PaintColorButton
        };
        // Group order matters: ShowFontMenu anchors to Groups[0] (the font button) and
        // ShowSizeMenu to Groups[1] (−, size, +), so reordering groups moves the menus.
        return new Toolbar(false).Group(
            new ToolButton
            {
                Tip = "Font", Shortcut = "Click to choose", Width = 168,
                PaintsFullButton = true, CustomPaint = PaintFontButton, OnClick = ShowFontMenu
            }
        ).Group(
            new ToolButton { Tip = "Smaller", Shortcut = "Ctrl+[", Glyph = MinusGlyph, OnClick = () => StepTextSize(-1) },
            new ToolButton
            {
                Tip = "Font size", Label = "Size", Shortcut = "Click for sizes", Width = 46,
                PaintsFullButton = true, CustomPaint = PaintSizeValue, OnClick = ShowSizeMenu
            },
            new ToolButton { Tip = "Larger", Shortcut = "Ctrl+]", Glyph = PlusGlyph, OnClick = () => StepTextSize(1) }
        ).Group(
            new ToolButton
            {
                Tip = "Bold", Shortcut = "Ctrl+B", CustomPaint = (g, r, t) => PaintLetter(g, r, t, "B", FontStyle.Bold),
                OnClick = () => ApplyTextStyle(x => x.Bold = !x.Bold), IsActive = () => StyleSource.Bold
            },
            new ToolButton
            {
                Tip = "Italic", Shortcut = "Ctrl+I", CustomPaint = (g, r, t) => PaintLetter(g, r, t, "I", FontStyle.Italic),
                OnClick = () => ApplyTextStyle(x => x.Italic = !x.Italic), IsActive = () => StyleSource.Italic
            }
        ).Group(
            new ToolButton
            {
                Tip = "Align left", Label = "Left", Shortcut = "Ctrl+L", Glyph = AlignGlyph(TextAlign.Left),
                OnClick = () => ApplyTextStyle(x => x.Align = TextAlign.Left), IsActive = () => StyleSource.Align == TextAlign.Left
            },
            new ToolButton
            {
                Tip = "Center", Shortcut = "Ctrl+E", Glyph = AlignGlyph(TextAlign.Center),
                OnClick = () => ApplyTextStyle(x => x.Align = TextAlign.Center), IsActive = () => StyleSource.Align == TextAlign.Center
            },
            new ToolButton
            {
                Tip = "Align right", Label = "Right", Shortcut = "Ctrl+R", Glyph = AlignGlyph(TextAlign.Right),
                OnClick = () => ApplyTextStyle(x => x.Align = TextAlign.Right), IsActive = () => StyleSource.Align == TextAlign.Right
            }
        ).Group(
            new ToolButton
            {
                 Tip = "Text look", Label = "Look", Shortcut = "Plain · Outline · Label · Shadow",
                 CustomPaint = PaintLookButton,
                 OnClick = () => ApplyTextStyle(x => x.Look = (TextLook)(((int)x.Look + 1) % 4))
            },
            textColorButton
        );
    }

    /// <summary>Above the selection, or just inside its top edge when there is no room
    /// above it.</summary>
    private void LayoutTextBar()
    {
        // The strip's size at the current scale, needed before any position can be worked out.
        var size = textBar.Measure(S);
        // The strip is kept on the monitor that holds the selection's center, even when the
        // selection spans two screens.
        var screen = MonitorAt(Center(sel));
        float gap = 10 * S;

        float x, y;
        RectangleF anchor;
        if (TextTarget is TextShape t)
        {
            // Above the text being edited or selected, or below it when there is no room.
            var box = EditorBox(t);
            anchor = box;
            x = box.X;
            y = box.Top - gap - size.Height;
            if (y < screen.Top + 4) y = box.Bottom + gap;
        }
        else
        {
            anchor = sel;
            // Without a text target the strip lines up with the selection's right edge; when it
            // would leave the top of the screen it drops inside the selection's top edge instead
            // of going below it.
            x = sel.Right - size.Width;
            y = sel.Top - gap - size.Height;
            if (y < screen.Top + 4) y = sel.Top + gap;
        }
        // Never over the tools or the actions: the strip moves beside them instead, by the gap.
        var at = KeepClear(new PointF(x, y), size, screen, gap, tools.Bounds, actions.Bounds);
        textBar.Anchor = anchor;
        // Rounded to whole pixels before layout.
        textBar.Layout(new PointF(MathF.Round(at.X), MathF.Round(at.Y)), S);
    }

    /// <summary>Apply a style to the selected text (one undo step for the lot), or make
    /// the remembered style for the next one.</summary>
    private void ApplyTextStyle(Action<TextShape> change)
    {
        // With nothing in hand a fresh shape from NewTextShape takes the change, and only the
        // fields RememberStyle copies out of it survive, so a toggle flips whatever that shape
        // starts with.
        if (TextTarget is not { } t)
        {
            var next = NewTextShape();
            change(next);
            RememberStyle(next);
        }
        else
        {
            // Bounds are taken before the change because a new font, style or look can shrink or
            // grow the text, and both the old and the new area must be repainted.
            var before = editing == t ? EditorBox(t) : t.Bounds;
            // An undo step is pushed only when the shape is not being edited; while it is in the
            // editor no step is pushed here.
            if (editing != t) PushUndo();
            change(t);
            RememberStyle(t);
            var after = editing == t ? EditorBox(t) : t.Bounds;
            InvalidateRect(RectangleF.Union(before, after), Px(10));
        }
        InvalidateRect(textBar.Bounds, Px(4));
        UpdateView(true);
    }

    /// <summary>
    /// Copies family, bold, italic, alignment and look; size lives in sizes[Tool.Text] and color is
    /// not touched here.
    /// </summary>
    private void RememberStyle(TextShape t)
    {
        textFamily = t.FamilyName;
        textBold = t.Bold;
        textItalic = t.Italic;
        textAlign = t.Align;
        textLook = t.Look;
    }

    /// <summary>Ctrl+[ / Ctrl+]: the next size on the step the size menu uses.</summary>
    private void StepTextSize(int dir)
    {
        var (min, max, step) = SizeRange(Tool.Text);
        if (TextTarget is { } t)
        {
            // The shape's size is in device pixels, so it is divided by S, snapped to the step
            // grid, then moved one step; with S = 2, a size of 46 and a step of 4, 23 snaps to 24
            // and becomes 28 (or 20 going down), then is clamped to the tool's range.
            var next = Math.Clamp(MathF.Round(t.Size / S / step) * step + dir * step, min, max);
            ApplySize(t, next);
            sizes[Tool.Text] = next;
        }
        else
        {
            // Without a target the remembered size moves by one step as it stands, with no
            // snapping.
            sizes[Tool.Text] = Math.Clamp(sizes[Tool.Text] + dir * step, min, max);
        }
        InvalidateRect(textBar.Bounds, Px(4));
        UpdateView(true);
    }

    /// <summary>A size from the menu, which sets the selection and the size the next
    /// text will take, like the swatches do for color.</summary>
    private void SetTextSize(float logical)
    {
        // Stored in logical pixels, the same unit StepTextSize and ApplySize use.
        sizes[Tool.Text] = logical;
        if (TextTarget is { } t) ApplySize(t, logical);
        InvalidateRect(textBar.Bounds, Px(4));
        UpdateView(true);
    }

    /// <summary>Ctrl+B / Ctrl+I / Ctrl+L, Ctrl+E, Ctrl+R, Ctrl+[ / Ctrl+], on a text in
    /// hand: the keys the ribbon's buttons carry, so a style is one key away.</summary>
    private bool HandleTextStyleKey(Keys k)
    {
        // Returns true when the key was used, so the caller can stop handling it; any other key
        // returns false.
        switch (k)
        {
            case Keys.Control | Keys.B: ApplyTextStyle(x => x.Bold = !x.Bold); return true;
            case Keys.Control | Keys.I: ApplyTextStyle(x => x.Italic = !x.Italic); return true;
            case Keys.Control | Keys.L: ApplyTextStyle(x => x.Align = TextAlign.Left); return true;
            case Keys.Control | Keys.E: ApplyTextStyle(x => x.Align = TextAlign.Center); return true;
            case Keys.Control | Keys.R: ApplyTextStyle(x => x.Align = TextAlign.Right); return true;
            // Ctrl+Shift+period and Ctrl+Shift+comma are accepted as well as the bracket keys.
            case Keys.Control | Keys.OemCloseBrackets or Keys.Control | Keys.Shift | Keys.OemPeriod:
                StepTextSize(1);
                return true;
            case Keys.Control | Keys.OemOpenBrackets or Keys.Control | Keys.Shift | Keys.Oemcomma:
                StepTextSize(-1);
                return true;
            default: return false;
        }
    }

    /// <summary>A context menu in the overlay's style, disposed once it closes.</summary>
    private ContextMenuStrip NewMenu()
    {
        var menu = new ContextMenuStrip { Renderer = new ModernMenuRenderer(), ShowImageMargin = false, ShowCheckMargin = true };
        // Disposal is posted with BeginInvoke, so it runs after the Closed event has returned
        // rather than inside the menu's own handler.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        return menu;
    }

    /// <summary>The font picker: the built-in choices that are installed, the user's own
    /// fonts, every installed family behind a submenu, and a way to add a font file.</summary>
    private void ShowFontMenu()
    {
        // Section headers are disabled items, so they show as labels and cannot be picked. Each
        // item's own font goes with it when the closed menu is disposed.
        ToolStripMenuItem Header(string text)
        {
            var headerFont = new Font("Segoe UI Semibold", 8.5f);
            var item = new ToolStripMenuItem(text) { Enabled = false, Font = headerFont };
            item.Disposed += (_, _) => headerFont.Dispose();
            return item;
        }
        HideTooltip();
        var menu = NewMenu();
        var current = StyleSource.FamilyName;
        // A family shown in its own letters, checked when it is the one in use; a family GDI+
        // refuses keeps the menu's font.
        ToolStripMenuItem FontPick(string family, string? label)
        {
            var item = new ToolStripMenuItem(label ?? family, null, (_, _) => ApplyTextStyle(x => x.FamilyName = family))
            {
                Checked = string.Equals(family, current, StringComparison.OrdinalIgnoreCase),
                Padding = new Padding(2, 3, 2, 3)
            };
            try
            {
                var itemFont = new Font(FontRegistry.Resolve(family), menu.Font.Size);
                item.Font = itemFont;
                item.Disposed += (_, _) => itemFont.Dispose();
            }
            catch (ArgumentException) { }
            return item;
        }

        menu.Items.Add(Header("Built in"));
        // Built-in choices whose family is not available are left out rather than shown greyed.
        foreach (var choice in FontRegistry.Curated.Where(c => FontRegistry.IsAvailable(c.Family)))
            menu.Items.Add(FontPick(choice.Family, choice.Label));
        // The "Your fonts" section and its separator appear only when at least one user font
        // exists.
        var user = FontRegistry.UserFamilies;
        if (user.Count > 0)
        {
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Header("Your fonts"));
            foreach (var family in user) menu.Items.Add(FontPick(family, null));
        }
        menu.Items.Add(new ToolStripSeparator());

        var all = new ToolStripMenuItem("All installed fonts") { Padding = new Padding(2, 3, 2, 3) };
        all.DropDown.Renderer = new ModernMenuRenderer();
        // The placeholder gives the item its submenu arrow while keeping the full family list
        // unbuilt until needed.
        all.DropDownItems.Add("…"); // filled when the list first opens
        all.DropDownOpening += (_, _) =>
        {
            // A count of exactly one means the placeholder is still there; later openings find the
            // filled list and return at once.
            if (all.DropDownItems.Count != 1) return;
            // Layout is suspended while every installed family is added, so the dropdown lays out
            // once.
            all.DropDown.SuspendLayout();
            all.DropDownItems.Clear();
            foreach (var family in FontRegistry.InstalledFamilies) all.DropDownItems.Add(FontPick(family, null));
            all.DropDown.ResumeLayout();
        };
        menu.Items.Add(all);

        menu.Items.Add(new ToolStripMenuItem("Add a font file…", null, (_, _) => AddFontFile()) { Padding = new Padding(2, 3, 2, 3) });
        ModernMenuRenderer.Attach(menu);
        ModernMenuRenderer.Attach(all.DropDown);
        var fontGroup = textBar.Groups[0].Bounds;
        // Opens 6 scaled pixels below the font group, with scrollY taken off its Y.
        menu.Show(this, new Point((int)fontGroup.Left, (int)fontGroup.Bottom + Px(6) - scrollY));
    }

    /// <summary>Pick a font file, add it to the user's fonts and apply it.</summary>
    private void AddFontFile()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Add a font",
            Filter = "Fonts (*.ttf, *.otf)|*.ttf;*.otf"
        };
        // A cancelled dialog still repaints the overlay before returning.
        if (dialog.ShowDialog(this) != DialogResult.OK) { Invalidate(); return; }
        try
        {
            var family = FontRegistry.AddUserFont(dialog.FileName);
            // A null family means the file was read but gave no usable font; thrown errors are
            // shown as their message instead.
            if (family is null) ShowFlash("That file isn't a font LiteShot can use");
            else
            {
                ApplyTextStyle(x => x.FamilyName = family);
                ShowFlash("Added " + family);
            }
        }
        catch (Exception e) { ShowFlash(e.Message); }
        // Repaints after the dialog, whichever way it ended.
        Invalidate();
    }

    /// <summary>The menu of text sizes.</summary>
    private void ShowSizeMenu()
    {
        HideTooltip();
        var menu = NewMenu();
        // Compared in logical pixels; an item is checked when the current size is within half a
        // pixel of it, so 23.6 rounds to 24 and checks "24 px".
        var current = MathF.Round(StyleSource.Size / S);
        foreach (var size in FontSizeMenu)
        {
            menu.Items.Add(new ToolStripMenuItem($"{size} px", null, (_, _) => SetTextSize(size))
            {
                Checked = Math.Abs(current - size) < .5f,
                Padding = new Padding(2, 2, 2, 2)
            });
        }
        ModernMenuRenderer.Attach(menu);
        var sizeGroup = textBar.Groups[1].Bounds;
        // Opens under the whole size group, −, value and +, not just the value button.
        menu.Show(this, new Point((int)sizeGroup.Left, (int)sizeGroup.Bottom + Px(6) - scrollY));
    }

    // --- Ribbon faces -------------------------------------------------------------

    /// <summary>The chosen font's name in its own letters, and the caret.</summary>
    private void PaintFontButton(Graphics g, RectangleF r, GlassTone tone)
    {
        var family = StyleSource.FamilyName;
        float pad = 14 * S, caret = 10 * S;
        // The name's box leaves the pad on both sides plus the caret's width and a small gap on
        // the right.
        var nameRect = new RectangleF(r.X + pad, r.Y, r.Width - pad * 2 - caret - 4 * S, r.Height);
        Font? f = null;
        // The name is drawn in the family it names; if Font construction throws ArgumentException,
        // f stays null and the UI font is used.
        try { f = new Font(FontRegistry.Resolve(family), 14 * S, FontStyle.Regular, GraphicsUnit.Pixel); }
        catch (ArgumentException) { /* a family GDI+ refuses; the UI font stands in */ }
        f ??= Ui.MakeFont(14 * S);
        using (f)
        using (var ink = new SolidBrush(tone.Glyph))
        using (var format = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter, LineAlignment = StringAlignment.Center })
            g.DrawString(family, f, ink, nameRect, format);
        // The caret is a down-pointing chevron centered in its slot: caret wide and half a caret
        // tall.
        float cx = r.Right - pad - caret / 2, cy = r.Y + r.Height / 2;
        using var p = new Pen(tone.Secondary, Math.Max(1.2f, 1.6f * S)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        g.DrawLines(p, new[] { new PointF(cx - caret / 2, cy - caret / 4), new PointF(cx, cy + caret / 4), new PointF(cx + caret / 2, cy - caret / 4) });
    }

    /// <summary>The current size, between the − and +.</summary>
    private void PaintSizeValue(Graphics g, RectangleF r, GlassTone tone) =>
        Ui.DrawTextCentered(g, $"{MathF.Round(StyleSource.Size / S):0}", labelFont, tone.Glyph, r);

    private void PaintLetter(Graphics g, RectangleF r, GlassTone tone, string letter, FontStyle style)
    {
        // Uses the active glyph color when the style this button stands for is on.
        var ink = ((style == FontStyle.Bold ? StyleSource.Bold : StyleSource.Italic)) ? tone.OnGlyph : tone.Glyph;
        // An italic capital, in a serif italic face: the button shows the style it makes.
        var family = style == FontStyle.Italic ? Ui.Family(new[] { "Georgia", "Segoe UI" }) : Ui.RegularFamily;
        using var font = new Font(family, r.Height * .95f, style, GraphicsUnit.Pixel);
        Ui.DrawTextCentered(g, letter, font, ink, r);
    }

    /// <summary>The look, drawn the way it makes the text: a capital A, on its plate,
    /// as an outline, or carrying its shadow.</summary>
    private void PaintLookButton(Graphics g, RectangleF r, GlassTone tone)
    {
        var look = StyleSource.Look;
        // Drawn from its outline as a path rather than as text.
        var box = RectangleF.Inflate(r, 2 * S, 2 * S);
        using var letter = new GraphicsPath();
        float size = box.Height * .9f;
        letter.AddString("A", Ui.SemiboldFamily, (int)FontStyle.Bold, size, PointF.Empty, StringFormat.GenericTypographic);
        // Centered on the path's measured bounds, not its origin, because glyph outlines carry
        // side bearings and ascent space.
        var outline = letter.GetBounds();
        using (var shift = new Matrix())
        {
            shift.Translate(box.X + (box.Width - outline.Width) / 2 - outline.X,
                            box.Y + (box.Height - outline.Height) / 2 - outline.Y);
            letter.Transform(shift);
        }

        var ink = tone.Glyph;
        switch (look)
        {
            case TextLook.Label:
                using (var plate = Ui.RoundRect(box, 4 * S))
                using (var b = new SolidBrush(ink)) g.FillPath(b, plate);
                ink = tone.Light ? Color.White : Color.FromArgb(28, 28, 30);
                break;
            case TextLook.Outline:
                // Outline: only the stroke is drawn and the method returns, skipping the fill
                // below.
                using (var pen = new Pen(tone.Glyph, 1.4f * S) { LineJoin = LineJoin.Round })
                    g.DrawPath(pen, letter);
                return;
            case TextLook.Shadow:
                // Shadow: a copy offset down and right by 1.6 scaled pixels is filled first, so
                // the letter painted after it sits on top.
                using (var shadow = (GraphicsPath)letter.Clone())
                {
                    using (var shift = new Matrix()) { shift.Translate(1.6f * S, 1.6f * S); shadow.Transform(shift); }
                    using var block = new SolidBrush(tone.Secondary);
                    g.FillPath(block, shadow);
                }
                break;
        }
        // Plain, Label and Shadow all end here with a solid letter.
        using var brush = new SolidBrush(ink);
        g.FillPath(brush, letter);
    }

    /// <summary>
    /// Both glyphs are centered on 12, the same middle the align glyphs use.
    /// </summary>
    private static void MinusGlyph(Graphics g, Pen p, Brush f) => g.DrawLine(p, 6, 12, 18, 12);
    private static void PlusGlyph(Graphics g, Pen p, Brush f)
    {
        g.DrawLine(p, 6, 12, 18, 12);
        g.DrawLine(p, 12, 6, 12, 18);
    }

    /// <summary>Four lines hanging off one edge (left), their middles (center), or the
    /// other edge.</summary>
    private static Icons.Glyph AlignGlyph(TextAlign align) => (g, p, f) =>
    {
        // Long and short lines alternate, so the edge they share shows the alignment.
        float[] lines = { 16, 10, 16, 10 };
        for (int i = 0; i < 4; i++)
        {
            float len = lines[i], y = 6 + i * 4;
            // Left starts every line at 4, Right ends every line at 20 (a 10-long line runs from
            // 10 to 20), and Center puts each line's middle at 12.
            float x = align switch
            {
                TextAlign.Center => 12 - len / 2,
                TextAlign.Right => 20 - len,
                _ => 4,
            };
            g.DrawLine(p, x, y, x + len, y);
        }
    };

    /// <summary>A button that picks a drawing tool.</summary>
    private ToolButton ToolChoiceButton(Tool t, string tip, string key, Icons.Glyph glyph, string? label = null) =>
        new()
        {
            Tip = tip,
            Label = label,
            Shortcut = key,
            Glyph = glyph,
            OnClick = () => SetTool(t),
            IsActive = () => tool == t
        };

    /// <summary>
    /// Built without IsActive, unlike ToolChoiceButton, for one-shot commands.
    /// </summary>
    internal static ToolButton ActionButton(string tip, string? key, Icons.Glyph glyph, Action click, string? label = null) =>
        new()
        {
            Tip = tip,
            Label = label,
            Shortcut = key,
            Glyph = glyph,
            OnClick = click
        };

    /// <summary>Upload the image and share its link.</summary>
    private void UploadLink() => DoUpload(UploadKind.Link);

    /// <summary>Upload the image for a reverse image search.</summary>
    private void SearchImage() => DoUpload(UploadKind.Search);

    private void AiEdit() => OpenAiPrompt(AiKind.Edit);

    private void AiVideo() => OpenAiPrompt(AiKind.Video);

    private bool IsFindOpen() => findOpen;

    /// <summary>
    /// Removes itself on its first tick, so it runs once: it sets the timer's interval to 1100 for
    /// the ticks that follow.
    /// </summary>
    private void ResetFlashInterval(object? sender, EventArgs e)
    {
        flashTimer.Tick -= ResetFlashInterval;
        flashTimer.Interval = 1100;
    }
}
