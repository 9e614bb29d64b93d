namespace LiteShot;

/// <summary>
/// The settings window's colours, taken from <see cref="SystemTheme"/> when the window is built:
/// dark or light surfaces, the system accent, and the system colours under high contrast.
/// </summary>
internal sealed class SettingsTheme
{
    public bool Dark { get; }

    // Window, Card and Field are opaque: Form, Panel and TextBox reject a translucent BackColor.
    public Color Window { get; }
    public Color Text { get; }
    public Color SubText { get; }
    public Color Card { get; }
    public Color CardBorder { get; }
    public Color Divider { get; }
    public Color Field { get; }
    public Color FieldBorder { get; }
    public Color Accent { get; }
    // Brush colours laid over a surface, so they may be translucent.
    public Color Hover { get; }
    public Color Selected { get; }

    public SettingsTheme()
    {
        Accent = SystemTheme.Accent;
        if (SystemTheme.HighContrast)
        {
            // The user's own high-contrast scheme wins over both palettes.
            Dark = SystemColors.Window.GetBrightness() < 0.5f;
            Window = Card = Field = SystemColors.Window;
            Text = SystemColors.WindowText;
            SubText = SystemColors.GrayText;
            CardBorder = Divider = FieldBorder = SystemColors.ControlDark;
            Accent = SystemColors.Highlight;
            Hover = Color.FromArgb(40, SystemColors.Highlight);
            Selected = Color.FromArgb(70, SystemColors.Highlight);
        }
        else if (SystemTheme.Dark)
        {
            Dark = true;
            Window = Color.FromArgb(0x20, 0x20, 0x20);
            Card = Color.FromArgb(0x2B, 0x2B, 0x2B);
            CardBorder = Color.FromArgb(0x1D, 0x1D, 0x1D);
            Divider = Color.FromArgb(0x3A, 0x3A, 0x3A);
            Text = Color.FromArgb(0xFF, 0xFF, 0xFF);
            SubText = Color.FromArgb(0xC5, 0xC5, 0xC5);
            Field = Color.FromArgb(0x2D, 0x2D, 0x2D);
            FieldBorder = Color.FromArgb(0x45, 0x45, 0x45);
            // 10 % and 6 % white.
            Hover = Color.FromArgb(26, 255, 255, 255);
            Selected = Color.FromArgb(15, 255, 255, 255);
        }
        else
        {
            Window = Color.FromArgb(0xF3, 0xF3, 0xF3);
            Card = Color.FromArgb(0xFF, 0xFF, 0xFF);
            CardBorder = Color.FromArgb(0xE5, 0xE5, 0xE5);
            Divider = Color.FromArgb(0xEA, 0xEA, 0xEA);
            Text = Color.FromArgb(0x1A, 0x1A, 0x1A);
            SubText = Color.FromArgb(0x5F, 0x5F, 0x5F);
            Field = Color.FromArgb(0xFF, 0xFF, 0xFF);
            FieldBorder = Color.FromArgb(0xD1, 0xD1, 0xD1);
            // 4 % and 6 % black.
            Hover = Color.FromArgb(10, 0, 0, 0);
            Selected = Color.FromArgb(15, 0, 0, 0);
        }
    }
}
