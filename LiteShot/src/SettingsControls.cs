using System.Drawing.Drawing2D;

namespace LiteShot;

/// <summary>
/// A captures-a-shortcut field: click it and then press a combination.
/// Backspace or Delete on their own empty it.
/// </summary>
sealed class HotkeyBox : ThemedControl
{
    // Held once, so that unhooking checks a delegate equal to the one plugged in.
    private readonly Action<Keys> interceptor;

    private Keys hotkey;

    public event EventHandler? HotkeyChanged;

    public HotkeyBox(SettingsTheme theme) : base(theme)
    {
        SetStyle(ControlStyles.Selectable, true);
        Size = new Size(220, 36);
        TabStop = true;
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.HotkeyField;
        // Bound once in the constructor; the focus, blur and dispose handlers all compare against
        // this same field.
        interceptor = Intercept;
    }

    public Keys Hotkey
    {
        get => hotkey;
        set
        {
            hotkey = value;

            // Announce what the control holds, not the pixels.
            AccessibleDescription = HotkeyText.Format(value);
            Invalidate();
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
    }

    protected override void OnGotFocus(EventArgs e)
    {
        KeyboardHook.Interceptor = interceptor;
        base.OnGotFocus(e);
    }

    protected override void OnLostFocus(EventArgs e)
    {
        // Clear only our own interceptor. Another field may already have installed its interceptor
        // when focus moved, and that one must stay in place.
        if (KeyboardHook.Interceptor == interceptor)
        {
            KeyboardHook.Interceptor = null;
        }
        base.OnLostFocus(e);
    }

    protected override void Dispose(bool disposing)
    {
        // A field disposed while focused would otherwise leave the hook calling into a dead
        // control.
        if (KeyboardHook.Interceptor == interceptor)
        {
            KeyboardHook.Interceptor = null;
        }
        base.Dispose(disposing);
    }

    // The keyboard hook hands over each pressed combination while the field has focus.
    private void Intercept(Keys combo)
    {
        // The hook may still deliver a combination after focus has left or the control is gone, so
        // only act while focused and alive.
        if (!Focused || IsDisposed)
        {
            return;
        }

        Keys key = combo & Keys.KeyCode;
        Keys modifiers = combo & Keys.Modifiers;

        if (modifiers == Keys.None && key == Keys.Escape)
        {
            // Leave the field as it is.
            Parent?.SelectNextControl(this, true, true, true, true);
            return;
        }

        // Only the bare delete keys clear it.
        Hotkey = modifiers == Keys.None && key is Keys.Back or Keys.Delete ? Keys.None : combo;
        // Raised on every accepted press, even when the combination equals the previous one.
        HotkeyChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = Prepare(e);
        float s = DpiScale;
        bool recording = Focused;

        // The half-pixel inset and the 1.5 shrink put a one-pixel pen on pixel centres, so the
        // right and bottom edges are not clipped.
        using var box = Ui.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 7 * s);
        using (var fill = new SolidBrush(Theme.Field))
        {
            g.FillPath(fill, box);
        }

        if (Hovered && !recording)
        {
            using var hover = new SolidBrush(Theme.Hover);
            g.FillPath(hover, box);
        }

        // The idle border stays one pixel at every DPI, while the recording border scales: 2 px at
        // 96 DPI, 3 px at 144.
        using (var border = new Pen(recording ? Theme.Accent : Theme.FieldBorder, recording ? 2 * s : 1))
        {
            g.DrawPath(border, box);
        }

        float cy = Height / 2f, pad = 8 * s;
        if (hotkey == Keys.None)
        {
            string none = recording ? "Press a shortcut…" : "None";
            var size = TextRenderer.MeasureText(g, none, Font);
            TextRenderer.DrawText(g, none, Font, new Point((int)(10 * s), (int)(cy - size.Height / 2f)), Theme.SubText);
        }
        else
        {
            // One keycap per part of the formatted text, so the " + " separator here must match
            // the one HotkeyText.Format joins with.
            Keycaps.Draw(g, HotkeyText.Format(hotkey).Split(" + "), Font, pad, cy, s, Theme, recording, false);
        }
    }
}

/// <summary>
/// A read-only row of keycaps.
/// </summary>
sealed class KeycapLabel : ThemedControl
{
    private readonly string[] keys;

    public KeycapLabel(SettingsTheme theme, params string[] keys) : base(theme)
    {
        this.keys = keys;
        Size = new Size(260, 30);

        AccessibleRole = AccessibleRole.StaticText;
        AccessibleName = string.Join(" ", keys);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = Prepare(e);
        float s = DpiScale;
        // Right-aligned, so it stays put whether or not a hotkey field follows it.
        float right = Keycaps.Draw(g, keys, Font, 0, Height / 2f, s, Theme, false, true);
        // If the caps are wider than the control, Width - right is negative and the leftmost caps
        // fall outside.
        Keycaps.Draw(g, keys, Font, Width - right, Height / 2f, s, Theme, false, false);
    }
}

/// <summary>
/// A rounded field around a borderless <see cref="TextBox"/>.
/// </summary>
sealed class FieldBox : Panel
{
    private readonly SettingsTheme theme;

    public readonly TextBox Box;

    public FieldBox(SettingsTheme theme)
    {
        this.theme = theme;
        Box = new TextBox { BorderStyle = BorderStyle.None, BackColor = theme.Field, ForeColor = theme.Text };
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = theme.Card;
        Height = 36;
        Controls.Add(Box);
        Box.GotFocus += (_, _) => Invalidate();
        Box.LostFocus += (_, _) => Invalidate();
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        // 12 px at 96 DPI, 18 px at 144 DPI.
        int pad = (int)(12 * Dpi.Of(this) / 96f);
        // The width floor of 10 keeps the TextBox usable when the panel is narrower than twice the
        // padding.
        Box.SetBounds(pad, (Height - Box.Height) / 2, Math.Max(10, Width - pad * 2), Box.Height);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float s = Dpi.Of(this) / 96f;
        var box = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        using var path = Ui.RoundRect(box, 7 * s);
        using (var fill = new SolidBrush(theme.Field))
        {
            g.FillPath(fill, path);
        }
        using (var border = new Pen(theme.FieldBorder, 1))
        {
            g.DrawPath(border, path);
        }

        // An accent rule under the field marks focus: WinForms draws
        // nothing of the sort for the plain TextBox inside.
        if (Box.Focused)
        {
            // Clipping to the rounded path makes the bar follow the corners. Saving and restoring
            // the state keeps the clip from affecting anything painted afterwards.
            var state = g.Save();
            g.SetClip(path);
            using var accent = new SolidBrush(theme.Accent);
            g.FillRectangle(accent, box.X, box.Bottom - 2 * s, box.Width, 2 * s);
            g.Restore(state);
        }
    }
}

/// <summary>
/// A grouped card of setting rows, painted as one rounded surface with hairlines between them.
/// </summary>
sealed class Card : Panel
{
    private readonly SettingsTheme theme;

    public Card(SettingsTheme theme)
    {
        this.theme = theme;

        // The corners outside the rounded border show the window colour.
        DoubleBuffered = true;
        ResizeRedraw = true;

        BackColor = theme.Window;
        Padding = new Padding(1);
    }

    public Card Add(SettingRow row)
    {
        // Only the top row skips the hairline above it, so rows must be added through this method
        // to keep that flag right.
        row.First = Controls.Count == 0;
        row.Dock = DockStyle.Top;
        Controls.Add(row);

        // Dock=Top would put each new row above the earlier ones; bringing it
        // to the front lays the rows out in the order they are added.
        row.BringToFront();
        // The height follows the rows' heights at the time they are added, plus one pixel of
        // padding top and bottom. For example, rows of 54 and 68 give 124. A row resized later
        // does not update it.
        Height = Controls.Cast<Control>().Sum(c => c.Height) + Padding.Vertical;
        return this;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float s = Dpi.Of(this) / 96f;
        using var path = Ui.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 10 * s);
        using (var fill = new SolidBrush(theme.Card))
        {
            g.FillPath(fill, path);
        }
        using (var border = new Pen(theme.CardBorder, 1))
        {
            g.DrawPath(border, path);
        }
    }
}

/// <summary>
/// One settings row: title, optional description, and a control on the right
/// (or underneath it, for the wide rows).
/// </summary>
sealed class SettingRow : Panel
{
    private readonly SettingsTheme theme;
    private readonly string title;
    private readonly Func<string?>? description;
    private readonly Control? control;
    private readonly bool wide;
    private Font? smallFont;

    public bool First;

    public SettingRow(SettingsTheme theme, string title, string? description, Control? control, bool tall = false)
        : this(theme, title, description is null ? null : () => description, control, tall)
    {
    }

    /// <summary>
    /// A row whose description is computed each time the row is painted, for
    /// text that follows the state of another control.
    /// </summary>
    public SettingRow(SettingsTheme theme, string title, Func<string?>? description, Control? control, bool tall = false)
    {
        this.theme = theme;
        this.title = title;
        this.description = description;
        this.control = control;
        wide = tall;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Color.Transparent;
        // Base heights in pixels, left unscaled here. A description adds 14 px to a narrow row and
        // 18 px to a wide one.
        Height = wide ? (description is null ? 90 : 108) : (description is null ? 54 : 68);
        Padding = new Padding(20, 0, 20, 0);

        // The row's title names its control too, unless the control has a name
        // of its own.
        AccessibleName = title;
        // A control with no name of its own is given the row title, so screen readers announce
        // what it sets.
        if (control is not null)
        {
            Controls.Add(control);
            if (string.IsNullOrEmpty(control.AccessibleName))
            {
                control.AccessibleName = title;
            }
        }
    }

    private float S => Dpi.Of(this) / 96f;
    /// <summary>
    /// Created lazily and rebuilt after a font change. A 9 pt font gives about 7.74 pt.
    /// </summary>
    private Font SmallFont => smallFont ??= new Font(Font.FontFamily, Font.Size * 0.86f);

    protected override void OnFontChanged(EventArgs e)
    {
        // Dropping the cached font makes the next paint build it from the new font.
        smallFont?.Dispose();
        smallFont = null;
        base.OnFontChanged(e);
    }

    protected override void Dispose(bool disposing)
    {
        // The cached font is the row's own, so it goes with the row.
        if (disposing) smallFont?.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        if (control is null)
        {
            return;
        }

        if (wide)
        {
            // Wide rows stretch the control across the padded width and keep it 16 px (scaled)
            // above the bottom, leaving the top for the text.
            control.SetBounds(Padding.Left, Height - control.Height - (int)(16 * S), Width - Padding.Horizontal, control.Height);
        }
        else
        {
            control.Location = new Point(Width - Padding.Right - control.Width, (Height - control.Height) / 2);
        }
    }

    /// <summary>
    /// Repaints the text, after the value behind <see cref="description"/> has changed.
    /// </summary>
    public void RefreshText() => Invalidate();

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        if (!First)
        {
            using var hairline = new Pen(theme.Divider);
            g.DrawLine(hairline, 0, 0, Width, 0);
        }

        // Text stops 20 px (scaled) short of a right-hand control, but uses the full padded width
        // when the control sits underneath or there is none.
        int textRight = wide || control is null ? Width - Padding.Right : control.Left - (int)(20 * S);
        int textWidth = Math.Max(10, textRight - Padding.Left);
        string? text = description?.Invoke();
        int titleHeight = TextRenderer.MeasureText(g, "Ag", Font).Height;
        int descriptionHeight = text is null ? 0 : TextRenderer.MeasureText(g, "Ag", SmallFont).Height;
        // Narrow rows centre title and description as one block. For example, Height 68, title 20
        // and description 17 give top 15. Wide rows pin the text near the top instead.
        int top = wide ? (int)(14 * S) : (Height - titleHeight - descriptionHeight) / 2;

        TextRenderer.DrawText(g, title, Font,
            new Rectangle(Padding.Left, top, textWidth, titleHeight), theme.Text,
            TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        if (text is not null)
        {
            TextRenderer.DrawText(g, text, SmallFont,
                new Rectangle(Padding.Left, top + titleHeight, textWidth, descriptionHeight), theme.SubText,
                TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }
}

/// <summary>
/// Sidebar navigation row.
/// </summary>
sealed class NavButton : ThemedControl
{
    private readonly Icons.Glyph glyph;
    private bool selected;

    public NavButton(SettingsTheme theme, string text, Icons.Glyph glyph) : base(theme)
    {
        this.glyph = glyph;
        SetStyle(ControlStyles.Selectable | ControlStyles.StandardClick, true);
        Text = text;
        Height = 40;
        BackColor = theme.Window;
        Cursor = Cursors.Hand;
        TabStop = true;

        AccessibleRole = AccessibleRole.PageTab;
        AccessibleName = text;
    }

    public bool Selected
    {
        get => selected;
        set
        {
            selected = value;
            Invalidate();
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Enter and Space act like a click, so the sidebar works from the keyboard.
        if (e.KeyCode is Keys.Enter or Keys.Space)
        {
            OnClick(EventArgs.Empty);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = Prepare(e);
        float s = DpiScale;
        var bounds = new RectangleF(2 * s, 2 * s, Width - 4 * s, Height - 4 * s);
        using var path = Ui.RoundRect(bounds, 7 * s);
        if (selected || Hovered)
        {
            using var fill = new SolidBrush(selected ? Theme.Selected : Theme.Hover);
            g.FillPath(fill, path);
        }

        if (selected)
        {
            float bar = 16 * s;
            // A 3×16 px (scaled) accent bar, vertically centred at the left inside edge of the
            // highlight.
            using var accent = Ui.RoundRect(new RectangleF(bounds.X + 1 * s, bounds.Y + (bounds.Height - bar) / 2, 3 * s, bar), 1.5f * s);
            using var brush = new SolidBrush(Theme.Accent);
            g.FillPath(brush, accent);
        }

        float icon = 18 * s;
        Icons.Draw(g, new RectangleF(bounds.X + 14 * s, bounds.Y + (bounds.Height - icon) / 2, icon, icon), Theme.Text, glyph, 1.7f);

        // The text begins 44 px (scaled) in, which clears the icon at 14 px with its 18 px width,
        // plus a 12 px gap.
        var textBounds = new Rectangle((int)(bounds.X + 44 * s), (int)bounds.Y, (int)(bounds.Width - 48 * s), (int)bounds.Height);
        TextRenderer.DrawText(g, Text, Font, textBounds, Theme.Text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        DrawFocus(g, bounds, 7 * s);
    }
}
