/*
 * Lays out and paints a floating toolbar of button groups, horizontal or vertical, and reports
 * which button or group lies under a point. Callers add groups with Group, then call Layout with
 * an origin and a scale, which fills Bounds on the bar, each group and each button. HitTest,
 * GroupAt and Draw read only those rectangles, so Layout must run again after the groups, the
 * caption font or the scale change. Cell sizes are kept in logical units and multiplied by the
 * scale s when laid out.
 */
using System.Drawing.Drawing2D;

namespace LiteShot.Overlay;

/// <summary>One floating pill arranged in groups, in either orientation, with
/// optional captions under each button. Hit-testing lives here, once.</summary>
internal sealed class Toolbar
{
    public const float ButtonSize = 34;
    public const float Padding = 4f;
    public const float Spacing = 2f;
    public const float GroupGap = 10;
    public const float IconSize = 19f;
    public const float BrightIconSize = 22f;   // lens / capture / shutter

    public readonly bool Vertical;
    public RectangleF Bounds { get; private set; }
    public readonly List<ToolGroup> Groups = [];
    public RectangleF Anchor;
    /// <summary>
    /// When set, each button shows its Name as a caption and its cell grows to fit it; when null
    /// the bar shows icons only.
    /// </summary>
    public Font? LabelFont;

    public Toolbar(bool vertical) => Vertical = vertical;

    public IEnumerable<ToolButton> Buttons => Groups.SelectMany(g => g.Buttons);

    public Toolbar Group(params ToolButton[] buttons)
    {
        var group = new ToolGroup();
        group.Buttons.AddRange(buttons);
        Groups.Add(group);
        // Emptying the cached cells makes Cells remeasure, since the button list it indexes has
        // changed.
        cells = [];
        return this;
    }

    /// <summary>Cell sizes depend only on the labels and the scale — measured once
    /// and reused, so running it on a 60 Hz animation loop costs nothing.</summary>
    private SizeF[] cells = [];
    private Font? cellsFont;
    private float cellsScale;

    private SizeF[] Cells(float s)
    {
        // The cache is reused only while it is non-empty, holds a cell for every button, and both
        // the label font reference and the scale match the last call.
        if (cells.Length > 0 && cells.Length == Buttons.Count() && cellsFont == LabelFont && cellsScale == s) return cells;
        var all = Buttons.ToList();
        if (LabelFont == null)
            cells = all.Select(b => new SizeF(Vertical ? ButtonSize : b.Width, ButtonSize)).ToArray();
        else if (Vertical)
        {
            // Captions beside the icons: every cell as wide as the widest caption.
            float widest = all.Max(b => Ui.Measure(b.Name, LabelFont!).Width) / s;
            // Example: a widest caption of 60 logical units makes every cell ceil(34 + 60 + 12) =
            // 106 wide and 34 tall.
            cells = all.Select(_ => new SizeF(MathF.Ceiling(ButtonSize + widest + 12), ButtonSize)).ToArray();
        }
        else
        {
            // Captions under the icons: one height, each cell as wide as its own caption.
            float tall = MathF.Ceiling(ButtonSize + LabelFont.GetHeight() / s + 2);
            // Example: a 40-unit caption on a 34-wide button gives a cell max(34, 40 + 20) = 60
            // wide.
            cells = all.Select(b => new SizeF(
                MathF.Ceiling(MathF.Max(b.Width, Ui.Measure(b.Name, LabelFont!).Width / s + 20)), tall)).ToArray();
        }
        cellsFont = LabelFont;
        cellsScale = s;
        return cells;
    }

    /// <summary>Total size at scale s: the groups end to end along the bar, the
    /// largest cell across it.</summary>
    public SizeF Measure(float s)
    {
        var cells = Cells(s);
        // Starts with the gaps between groups, then adds each group's padding, inner spacing and
        // cells. Example: two horizontal groups of three 34-unit buttons without captions give 10
        // + 2 × (8 + 4 + 102) = 238 long and 34 + 8 = 42 across; at s = 1.5 that is 357 by 63.
        float main = (Groups.Count - 1) * GroupGap;
        float cross = 0;
        int i = 0;
        foreach (var g in Groups)
        {
            main += Padding * 2 + (g.Buttons.Count - 1) * Spacing;
            foreach (var _ in g.Buttons)
            {
                main += Vertical ? cells[i].Height : cells[i].Width;
                cross = MathF.Max(cross, Vertical ? cells[i].Width : cells[i].Height);
                i++;
            }
        }
        cross += Padding * 2;
        return Vertical ? new SizeF(cross * s, main * s) : new SizeF(main * s, cross * s);
    }

    public void Layout(PointF origin, float s)
    {
        var cells = Cells(s);
        Bounds = new RectangleF(origin, Measure(s));
        float along = 0;
        // Every group takes the bar's full cross size, so groups with smaller cells still line up
        // as one band.
        float cross = Vertical ? Bounds.Width : Bounds.Height;   // every group spans the bar
        int i = 0;
        foreach (var g in Groups)
        {
            // The offset within a group starts after its leading padding and is reset for each
            // group, while along carries the offset between groups.
            float at = Padding * s;
            foreach (var b in g.Buttons)
            {
                float w = cells[i].Width * s, h = cells[i].Height * s;
                b.Bounds = Vertical
                    ? new RectangleF(origin.X + Padding * s, origin.Y + along + at, w, h)
                    : new RectangleF(origin.X + along + at, origin.Y + Padding * s, w, h);
                at += (Vertical ? h : w) + Spacing * s;
                i++;
            }
            // Drops the spacing added after the last button and adds the closing padding, giving
            // the same per-group length Measure counted.
            float extent = at - Spacing * s + Padding * s;
            g.Bounds = Vertical
                ? new RectangleF(origin.X, origin.Y + along, cross, extent)
                : new RectangleF(origin.X + along, origin.Y, extent, cross);
            along += extent + GroupGap * s;
        }
    }

    public ToolButton? HitTest(Point p)
    {
        // Points outside the bar are rejected before any group or button is checked.
        if (!Bounds.Contains(p)) return null;
        // Dead space between groups and between buttons belongs to nobody —
        // only a real button answers, so the gaps stay a place to grab the pill.
        foreach (var g in Groups)
            if (g.Bounds.Contains(p))
                foreach (var b in g.Buttons)
                    if (RectangleF.Inflate(b.Bounds, 1, 1).Contains(p)) return b;
        return null;
    }

    /// <summary>The group under the cursor, for the tooltip's tone.</summary>
    public ToolGroup? GroupAt(Point p) => Groups.FirstOrDefault(g => g.Bounds.Contains(p));

    public ToolGroup? GroupOf(ToolButton button) => Groups.FirstOrDefault(g => g.Buttons.Contains(button));

    public void Draw(Graphics g, GlassMaterial glass, Rectangle lit, float s, ToolButton? hover, float hoverAnim, ToolButton? pressed)
    {
        foreach (var group in Groups)
        {
            // Half the shorter side makes a full pill; the 21 × s cap equals that radius for a bar
            // 42 units across, so it only limits thicker, captioned bars.
            float corner = MathF.Min(group.Bounds.Width, group.Bounds.Height) / 2;
            glass.Draw(g, group.Bounds, MathF.Min(corner, 21 * s), lit, group.Tone, s, true);
            foreach (var b in group.Buttons)
                DrawButton(g, b, group.Tone, s, hover, hoverAnim, pressed);
        }
    }

    private void DrawButton(Graphics g, ToolButton b, GlassTone tone, float s, ToolButton? hover, float hoverAnim, ToolButton? pressed)
    {
        var r = b.Bounds;
        bool enabled = b.Enabled, active = b.Active;

        if (active)
        {
            // An active button fills its whole highlight, shrinking it to 92% while pressed.
            var on = Highlight(r, b == pressed ? .92f : 1f);
            float side = MathF.Min(on.Width, on.Height);
            using (var fill = Ui.RoundRect(on, Corner(on, s)))
            using (var brush = new SolidBrush(tone.On))
                g.FillPath(brush, fill);
            // A plain face gets a sheen and rim so it reads as glass, not as a flat pill.
            // Bright tones and high contrast stay flat.
            if (!SystemTheme.HighContrast && !tone.Bright)
            {
                // A white gradient fading from alpha 80 to clear, painted over the top 60% of the
                // highlight.
                using (var sheen = new LinearGradientBrush(RectangleF.Inflate(on, 0, 1),
                    Color.FromArgb(80, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), LinearGradientMode.Vertical))
                using (var upper = Ui.RoundRect(new RectangleF(on.X, on.Y, on.Width, on.Height * .6f), side * .3f))
                {
                    g.FillPath(sheen, upper);
                    GlassMaterial.DrawRim(g, on, side / 2, s, .7f);
                }
            }
        }
        else if (enabled && (b == hover || b == pressed))
        {
            // Hover grows the highlight from 70% to 100% as hoverAnim runs from 0 to 1; a pressed
            // button uses a fixed 88%.
            var ring = Highlight(r, b == pressed ? .88f : .7f + .3f * hoverAnim);
            using var fill = Ui.RoundRect(ring, Corner(ring, s));
            // The alpha scales tone.Hover's own alpha: 1.6 times while pressed, otherwise by
            // hoverAnim with a floor of 0.35, so the first hover frame is already visible.
            using var brush = new SolidBrush(Ui.WithAlpha(tone.Hover, (int)(tone.Hover.A * (b == pressed ? 1.6f : Math.Max(.35f, hoverAnim)))));
            g.FillPath(brush, fill);
        }

        // Disabled takes precedence over active, so a disabled active button still uses the
        // disabled colour.
        var ink = !enabled ? tone.Disabled : active ? tone.OnGlyph : tone.Glyph;
        // A caption sits beside or below the icon, so the icon belongs to its own
        // square of 34 — never to the (possibly much longer) cell as a whole.
        float square = ButtonSize * s;
        // With captions the icon area is the square at the cell's start on a vertical bar, or a
        // band 34 × s tall one scaled unit below the top on a horizontal one.
        var at = LabelFont == null ? r
            : Vertical ? new RectangleF(r.X, r.Y, square, r.Height)
            : new RectangleF(r.X, r.Y + 1 * s, r.Width, square);
        float size = (tone.Bright ? BrightIconSize : IconSize) * s;
        // The glyph box is centered in that area; bright tones use the larger box and a thicker
        // stroke.
        var box = new RectangleF(at.X + at.Width / 2 - size / 2, at.Y + at.Height / 2 - size / 2, size, size);
        // CustomPaint replaces the glyph entirely; a button with neither draws only its highlight
        // and caption.
        if (b.CustomPaint != null) b.CustomPaint(g, b.PaintsFullButton ? at : box, tone);
        else if (b.Glyph is { } glyph) Icons.Draw(g, box, ink, glyph, tone.Bright ? 2.3f : 1.8f);

        if (LabelFont == null) return;
        var text = Ui.Measure(b.Name, LabelFont);
        var where = Vertical
            ? new PointF(r.X + square, r.Y + (r.Height - text.Height) / 2)
            : new PointF(r.X + (r.Width - text.Width) / 2, r.Bottom - text.Height - 3 * s);
        Ui.DrawText(g, b.Name, LabelFont, ink, where);
    }

    /// <summary>Pill radius of a highlight, capped at that of a square button.</summary>
    private static float Corner(RectangleF r, float s) => MathF.Min(MathF.Min(r.Width, r.Height), ButtonSize * s) / 2;

    /// <summary>With captions the highlight shrinks evenly on all sides; without,
    /// it shrinks across the cell and keeps its length.</summary>
    private RectangleF Highlight(RectangleF r, float k)
    {
        if (LabelFont != null)
        {
            // Example: a 60 by 50 cell at k = 0.9 loses 2.5 on every side.
            float inset = MathF.Min(r.Width, r.Height) * (1 - k) / 2;
            return RectangleF.Inflate(r, -inset, -inset);
        }
        float cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
        // Without captions both sides lose the same absolute amount. Example: a 60 by 34 cell at k
        // = 0.7 becomes 49.8 by 23.8, still centered.
        float sh = r.Height * k, sw = r.Width - r.Height + sh;
        return new RectangleF(cx - sw / 2, cy - sh / 2, sw, sh);
    }
}
