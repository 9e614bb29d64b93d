using System.Drawing.Drawing2D;

namespace LiteShot;

/// <summary>
/// Base of the settings window's owner-drawn controls: the shared theme, the DPI scale, the hover
/// state and the keyboard focus ring.
/// </summary>
internal abstract class ThemedControl : Control
{
    private bool hovered;

    protected ThemedControl(SettingsTheme theme)
    {
        Theme = theme;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        // These controls sit on cards; the sidebar's NavButton sets the window colour itself.
        BackColor = theme.Card;
        ForeColor = theme.Text;
    }

    protected SettingsTheme Theme { get; }

    /// <summary>1 at 96 DPI, 1.5 at 144 DPI.</summary>
    protected float DpiScale => Dpi.Of(this) / 96f;

    protected bool Hovered => hovered;

    /// <summary>
    /// Turns on anti-aliasing and hands back the graphics. The pixel offset mode stays at its
    /// default, which the half-pixel insets of the outlines rely on.
    /// </summary>
    protected Graphics Prepare(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        return e.Graphics;
    }

    /// <summary>
    /// An accent ring around bounds, only while the control has focus from the keyboard.
    /// </summary>
    protected void DrawFocus(Graphics g, RectangleF bounds, float radius)
    {
        if (!Focused || !ShowFocusCues)
        {
            return;
        }
        using var path = Ui.RoundRect(bounds, radius);
        using var pen = new Pen(Theme.Accent, 2 * DpiScale);
        g.DrawPath(pen, path);
    }

    /// <summary>A colour faded towards the background while the control is disabled.</summary>
    private protected Color Dim(Color c) => Enabled ? c : Color.FromArgb(c.A * 2 / 5, c);

    protected override void OnMouseEnter(EventArgs e)
    {
        hovered = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hovered = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnGotFocus(EventArgs e)
    {
        Invalidate();
        base.OnGotFocus(e);
    }

    protected override void OnLostFocus(EventArgs e)
    {
        Invalidate();
        base.OnLostFocus(e);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        Invalidate();
        base.OnEnabledChanged(e);
    }
}

/// <summary>
/// An on/off switch.
/// </summary>
internal sealed class ToggleSwitch : ThemedControl
{
    private bool isChecked;

    /// <summary>Raised on every change, also when Checked is set from code.</summary>
    public event EventHandler? CheckedChanged;

    public ToggleSwitch(SettingsTheme theme) : base(theme)
    {
        SetStyle(ControlStyles.Selectable | ControlStyles.StandardClick, true);
        // Quick clicks each flip it, instead of the second one becoming a double-click.
        SetStyle(ControlStyles.StandardDoubleClick, false);
        Size = new Size(44, 24);
        TabStop = true;
        Cursor = Cursors.Hand;
        // The name comes from the row it sits in.
        AccessibleRole = AccessibleRole.CheckButton;
        AccessibleDescription = "Off";
    }

    public bool Checked
    {
        get => isChecked;
        set
        {
            if (isChecked == value)
            {
                return;
            }
            isChecked = value;
            AccessibleDescription = value ? "On" : "Off";
            Invalidate();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnClick(EventArgs e)
    {
        Checked = !Checked;
        base.OnClick(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Enter and Space flip it, like a click.
        if (e.KeyCode is Keys.Enter or Keys.Space)
        {
            OnClick(EventArgs.Empty);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = Prepare(e);
        float s = DpiScale;
        var track = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        using var path = Ui.RoundRect(track, track.Height / 2);

        if (isChecked)
        {
            using var fill = new SolidBrush(Dim(Theme.Accent));
            g.FillPath(fill, path);
        }
        else
        {
            using var fill = new SolidBrush(Theme.Field);
            g.FillPath(fill, path);
            using var border = new Pen(Dim(Theme.FieldBorder), 1);
            g.DrawPath(border, path);
        }

        if (Hovered && Enabled)
        {
            using var hover = new SolidBrush(Theme.Hover);
            g.FillPath(hover, path);
        }

        // The knob sits at the right end when on and at the left end when off, centred in the
        // track's round cap.
        float knob = track.Height - 10 * s;
        float cx = isChecked ? track.Right - track.Height / 2 : track.Left + track.Height / 2;
        float cy = track.Top + track.Height / 2;
        using (var brush = new SolidBrush(Dim(isChecked ? Color.White : Theme.SubText)))
        {
            g.FillEllipse(brush, cx - knob / 2, cy - knob / 2, knob, knob);
        }

        DrawFocus(g, track, track.Height / 2);
    }
}

/// <summary>
/// A rounded push button; the primary one is filled with the accent colour.
/// </summary>
internal sealed class PillButton : ThemedControl
{
    private readonly bool primary;

    public PillButton(SettingsTheme theme, string text, int width, bool primary = false) : base(theme)
    {
        this.primary = primary;
        SetStyle(ControlStyles.Selectable | ControlStyles.StandardClick, true);
        SetStyle(ControlStyles.StandardDoubleClick, false);
        Size = new Size(width, 32);
        Text = AccessibleName = text;
        AccessibleRole = AccessibleRole.PushButton;
        TabStop = true;
        Cursor = Cursors.Hand;
    }

    protected override void OnTextChanged(EventArgs e)
    {
        Invalidate();
        base.OnTextChanged(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Enter and Space press it, like a click.
        if (e.KeyCode is Keys.Enter or Keys.Space)
        {
            OnClick(EventArgs.Empty);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = Prepare(e);
        float s = DpiScale;
        var pill = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        using var path = Ui.RoundRect(pill, pill.Height / 2);

        // A disabled primary button looks like a secondary one, with grey text.
        bool filled = primary && Enabled;
        using (var fill = new SolidBrush(filled ? Theme.Accent : Theme.Field))
        {
            g.FillPath(fill, path);
        }
        if (!filled)
        {
            using var border = new Pen(Theme.FieldBorder, 1);
            g.DrawPath(border, path);
        }
        if (Hovered && Enabled)
        {
            using var hover = new SolidBrush(Theme.Hover);
            g.FillPath(hover, path);
        }

        Color text = !Enabled ? Theme.SubText : filled ? Color.White : Theme.Text;
        TextRenderer.DrawText(g, Text, Font, ClientRectangle, text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        var ring = RectangleF.Inflate(pill, -1 * s, -1 * s);
        DrawFocus(g, ring, ring.Height / 2);
    }
}

/// <summary>
/// A row of mutually exclusive choices. The segments share the control's width evenly.
/// </summary>
internal sealed class Segmented : ThemedControl
{
    private readonly string[] labels;
    private int selectedIndex;
    private int hoverIndex = -1;

    /// <summary>Raised when the user picks another segment, by mouse or arrow key.</summary>
    public event EventHandler? SelectedChanged;

    /// <summary>width is the width of one segment.</summary>
    public Segmented(SettingsTheme theme, int width, params string[] labels) : base(theme)
    {
        this.labels = labels;
        SetStyle(ControlStyles.Selectable, true);
        Size = new Size(width * labels.Length, 32);
        TabStop = true;
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.PageTabList;
        AccessibleDescription = labels.Length > 0 ? labels[0] : null;
    }

    public int SelectedIndex
    {
        get => selectedIndex;
        set
        {
            selectedIndex = Math.Clamp(value, 0, Math.Max(0, labels.Length - 1));
            AccessibleDescription = labels.Length > 0 ? labels[selectedIndex] : null;
            Invalidate();
        }
    }

    private void Pick(int index)
    {
        if (index < 0 || index >= labels.Length || index == selectedIndex)
        {
            return;
        }
        SelectedIndex = index;
        SelectedChanged?.Invoke(this, EventArgs.Empty);
    }

    private RectangleF Track => new(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);

    private RectangleF Segment(int i)
    {
        var track = Track;
        float w = track.Width / Math.Max(1, labels.Length);
        return new RectangleF(track.X + i * w, track.Y, w, track.Height);
    }

    private int IndexAt(int x) =>
        labels.Length == 0 ? -1 : Math.Clamp((int)(x / (Width / (float)labels.Length)), 0, labels.Length - 1);

    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Left or Keys.Right || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Left)
        {
            Pick(selectedIndex - 1);
        }
        else if (e.KeyCode == Keys.Right)
        {
            Pick(selectedIndex + 1);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left)
        {
            Focus();
            Pick(IndexAt(e.X));
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int index = IndexAt(e.X);
        if (index != hoverIndex)
        {
            hoverIndex = index;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hoverIndex = -1;
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = Prepare(e);
        float s = DpiScale;
        using (var track = Ui.RoundRect(Track, 7 * s))
        {
            using var fill = new SolidBrush(Theme.Field);
            g.FillPath(fill, track);
            using var border = new Pen(Theme.FieldBorder, 1);
            g.DrawPath(border, track);
        }

        for (int i = 0; i < labels.Length; i++)
        {
            // Highlights sit 3 px (scaled) inside the track, so the border shows around them.
            var inner = RectangleF.Inflate(Segment(i), -3 * s, -3 * s);
            bool selected = i == selectedIndex;
            if (selected || (i == hoverIndex && Hovered && Enabled))
            {
                using var path = Ui.RoundRect(inner, 5 * s);
                using var fill = new SolidBrush(selected ? Dim(Theme.Accent) : Theme.Hover);
                g.FillPath(fill, path);
            }

            // Long labels such as "FLUX Kontext Pro" end in an ellipsis rather than overflow.
            TextRenderer.DrawText(g, labels[i], Font, Rectangle.Round(inner), selected ? Color.White : Dim(Theme.Text),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis |
                TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);

            if (selected)
            {
                DrawFocus(g, inner, 5 * s);
            }
        }
    }
}

/// <summary>
/// Draws key names as a row of keycaps, for the shortcut fields and the editor key list.
/// </summary>
internal static class Keycaps
{
    /// <summary>
    /// Draws a cap per key, left to right from x and centred on cy, and returns the x just after
    /// the last cap. A "/" between two keys is drawn as plain text, separating alternatives; at
    /// either end it is the key itself. With measureOnly nothing is drawn.
    /// </summary>
    public static float Draw(Graphics g, IReadOnlyList<string> keys, Font font, float x, float cy, float s, SettingsTheme theme, bool active, bool measureOnly)
    {
        const TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;
        float height = 22 * s, pad = 7 * s, radius = 4 * s, gap = 4 * s;
        using var small = new Font(font.FontFamily, font.Size * 0.86f, font.Style, font.Unit);

        for (int i = 0; i < keys.Count; i++)
        {
            string key = keys[i];
            Size size = TextRenderer.MeasureText(g, key, small, Size.Empty, flags);

            if (key == "/" && i > 0 && i < keys.Count - 1)
            {
                if (!measureOnly)
                {
                    TextRenderer.DrawText(g, key, small, new Point((int)x, (int)(cy - size.Height / 2f)), theme.SubText, flags);
                }
                x += size.Width + gap;
                continue;
            }

            // Single letters still get a square cap.
            float width = Math.Max(height, size.Width + pad * 2);
            if (!measureOnly)
            {
                var cap = new RectangleF(x, cy - height / 2, width, height);
                using var path = Ui.RoundRect(cap, radius);
                using (var fill = new SolidBrush(active ? theme.Accent : theme.Field))
                {
                    g.FillPath(fill, path);
                }
                using (var border = new Pen(active ? theme.Accent : theme.FieldBorder, 1))
                {
                    g.DrawPath(border, path);
                }
                TextRenderer.DrawText(g, key, small, Rectangle.Round(cap), active ? Color.White : theme.Text,
                    flags | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            x += width + gap;
        }

        // No gap after the last cap, so right-aligned rows end flush.
        return keys.Count > 0 ? x - gap : x;
    }
}
