/*
 * Lays out and paints a toolbar made of rounded glass groups of buttons, along one axis. Callers
 * add groups with Group, then call Layout with an origin and a scale. Layout writes Bounds on the
 * toolbar, on each group and on each button. HitTest, GroupAt and Draw all read those bounds, so
 * they need a Layout first. Each group is drawn as a glass pill in its own tone, then each of its
 * buttons in an active, hover or plain state.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace LiteShot.Overlay;

/// <summary>Нативная панель инструментов: группы плавающих стеклянных «таблеток», внутри круглые кнопки.
/// Вертикальная раскладка — одна колонка групп.</summary>
internal sealed class Toolbar
{
    /// <summary>
    /// Sizes are in unscaled units; Measure and Layout multiply them by the scale s.
    /// </summary>
    public const float ButtonSize = 34f, Padding = 4f, Spacing = 2f, GroupGap = 10f, IconSize = 19f;

    /// <summary>
    /// When vertical, every button is a ButtonSize square and its own Width is ignored.
    /// </summary>
    public readonly bool Vertical;
    public RectangleF Anchor; // выделение, к которому «прикреплена» панель
    /// <summary>
    /// Set only by Layout; until then it is empty and HitTest finds nothing.
    /// </summary>
    public RectangleF Bounds { get; private set; }
    public readonly List<ToolGroup> Groups = new();

    public Toolbar(bool vertical) => Vertical = vertical;

    public IEnumerable<ToolButton> Buttons => Groups.SelectMany(g => g.Buttons);

    /// <summary>
    /// Returns the same toolbar so that calls can be chained.
    /// </summary>
    public Toolbar Group(params ToolButton[] buttons)
    {
        var g = new ToolGroup();
        g.Buttons.AddRange(buttons);
        Groups.Add(g);
        return this;
    }

    /// <summary>Длина по главной оси: квадратная — диаметр; «пилюля» — свой размер.</summary>
    private float Length(ToolButton b) => Vertical ? ButtonSize : b.Width;
    /// <summary>
    /// Example: three vertical buttons give 8 + 3·34 + 2·2 = 114.
    /// </summary>
    private float GroupLength(ToolGroup g) => Padding * 2 + g.Buttons.Sum(Length) + (g.Buttons.Count - 1) * Spacing;
    /// <summary>
    /// 34 + 2·4 = 42 across the main axis.
    /// </summary>
    private float CrossSize => ButtonSize + Padding * 2;

    public SizeF Measure(float s)
    {
        // Example: two groups of 114 give 238; at s = 1.5 a vertical bar measures 63 × 357.
        float len = Groups.Sum(GroupLength) + (Groups.Count - 1) * GroupGap;
        return Vertical ? new SizeF(CrossSize * s, len * s) : new SizeF(len * s, CrossSize * s);
    }

    /// <summary>Раскладка. <paramref name="origin"/> — левый-верхний угол всей панели.</summary>
    public void Layout(PointF origin, float s)
    {
        Bounds = new RectangleF(origin, Measure(s));
        // Running offset along the main axis, already scaled.
        float at = 0;
        foreach (var g in Groups)
        {
            float gLen = GroupLength(g) * s;
            g.Bounds = Vertical
                ? new RectangleF(origin.X, origin.Y + at, CrossSize * s, gLen)
                : new RectangleF(origin.X + at, origin.Y, gLen, CrossSize * s);
            // Buttons start one padding into the group.
            float along = Padding * s;
            foreach (var b in g.Buttons)
            {
                b.Bounds = Vertical
                    ? new RectangleF(g.Bounds.X + Padding * s, g.Bounds.Y + along, ButtonSize * s, ButtonSize * s)
                    : new RectangleF(g.Bounds.X + along, g.Bounds.Y + Padding * s, Length(b) * s, ButtonSize * s);
                along += (Length(b) + Spacing) * s;
            }
            // The next group starts one scaled GroupGap after this one ends.
            at += gLen + GroupGap * s;
        }
    }

    public ToolButton? HitTest(Point p)
    {
        if (!Bounds.Contains(p)) return null;
        // проверяем только кнопки группы под курсором (с микро-зазором)
        foreach (var g in Groups)
        {
            if (!g.Bounds.Contains(p)) continue;
            // Growing each button by 1 px closes the 2-unit Spacing gap at scale 1, so a click
            // between two buttons still hits one.
            foreach (var b in g.Buttons)
                if (RectangleF.Inflate(b.Bounds, 1, 1).Contains(p)) return b;
        }
        return null;
    }

    /// <summary>Группа под курсором — для приёмника перетаскивания.</summary>
    public ToolGroup? GroupAt(Point p) => Groups.FirstOrDefault(g => g.Bounds.Contains(p));

    public ToolGroup? GroupOf(ToolButton button) => Groups.FirstOrDefault(g => g.Buttons.Contains(button));

    // --- рисование ---

    public void Draw(Graphics g, GlassMaterial glass, Rectangle lit, float s, ToolButton? hover, float hoverAnim, ToolButton? pressed)
    {
        foreach (var group in Groups)
        {
            // Half the shorter side gives fully round ends.
            float radius = Math.Min(group.Bounds.Width, group.Bounds.Height) / 2f;
            glass.Draw(g, group.Bounds, radius, lit, group.Tone, s, true);
            foreach (var b in group.Buttons)
                DrawButton(g, b, group.Tone, s, hover, hoverAnim, pressed);
        }
    }

    private static void DrawButton(Graphics g, ToolButton b, GlassTone tone, float s, ToolButton? hover, float hoverAnim, ToolButton? pressed)
    {
        var r = b.Bounds;
        bool enabled = b.Enabled, active = b.Active;
        float cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;

        if (active)
        {
            // Вытянутая «таблетка» по длине кнопки, высотой — сама кнопка; нажатие просто чуть сжимает её.
            float scale = b == pressed ? 0.92f : 1f;
            // The pill is r.Width − r.Height + h wide, so a square button becomes a circle.
            // Example: a 60×34 pressed button gives h = 31.28 and a width of 57.28.
            float h = r.Height * scale, capH = h;
            var pill = new RectangleF(cx - (r.Width - r.Height + capH) / 2, cy - h / 2, r.Width - r.Height + capH, h);
            var accent = SystemTheme.HighContrast ? SystemColors.Highlight : SystemTheme.Accent;
            using (var path = Ui.RoundRect(pill, h / 2))
            {
                using (var fill = new SolidBrush(accent)) g.FillPath(fill, path);
                // The sheen and rim are skipped in high contrast, which leaves a flat
                // system-colour fill.
                if (!SystemTheme.HighContrast)
                {
                    using var sheen = new LinearGradientBrush(RectangleF.Inflate(pill, 0, 1), Color.FromArgb(80, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), LinearGradientMode.Vertical);
                    using (var high = Ui.RoundRect(new RectangleF(pill.X, pill.Y, pill.Width, pill.Height * 0.6f), h * 0.3f)) g.FillPath(sheen, high);
                    GlassMaterial.DrawRim(g, pill, h / 2, s, 0.7f);
                }
            }
        }
        else if (enabled && (b == hover || b == pressed))
        {
            // A hoverAnim of 0 gives 0.7 of the height and a hoverAnim of 1 gives the full height.
            // A press holds the pill at 0.88.
            float pulse = b == pressed ? 0.88f : 0.7f + 0.3f * hoverAnim;
            // Подсветка тоже «таблеткой» по форме кнопки, а не круглым пятном вокруг неё.
            float hh = r.Height * pulse, hw = r.Width - r.Height + hh;
            // The pressed state uses 1.6× the tone's hover alpha. Hovering uses the hoverAnim
            // share of that alpha, with a floor of 0.35.
            using var brush = new SolidBrush(Ui.WithAlpha(tone.Hover, (int)(tone.Hover.A * (b == pressed ? 1.6f : Math.Max(0.35f, hoverAnim)))));
            using var path = Ui.RoundRect(new RectangleF(cx - hw / 2, cy - hh / 2, hw, hh), hh / 2);
            g.FillPath(brush, path);
        }

        // Disabled wins over active, so a disabled active button still gets the disabled glyph
        // colour.
        var color = !enabled ? tone.Disabled
            : active ? (SystemTheme.HighContrast ? SystemColors.HighlightText : Color.White)
            : tone.Glyph;
        float ic = IconSize * s;
        var glyphBox = new RectangleF(cx - ic / 2, cy - ic / 2, ic, ic);
        // A custom painter replaces the glyph. It gets the whole button when PaintsFullButton is
        // set, and otherwise the scaled icon box.
        if (b.CustomPaint != null)
            b.CustomPaint(g, b.PaintsFullButton ? r : glyphBox, tone);
        else if (b.Glyph != null)
            Icons.Draw(g, glyphBox, color, b.Glyph, 1.8f);
    }
}
