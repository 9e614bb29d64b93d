/*
 * Paints pop-up menus as one flat surface with a rounded selection tint, a rounded accent box
 * behind check marks, flat separators and no image column, in light, dark and high-contrast
 * colours. The theme is read once, when the renderer is built, and both the overrides and the
 * nested colour table use that value. The colour table sets every gradient the base renderer still
 * paints to the background colour, so anything the overrides don't cover also looks flat. Attach
 * subscribes a menu and its submenus to HandleCreated, so each drop-down's native window gets the
 * window chrome when it is created.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace LiteShot;

/// <summary>
/// WinForms has no modern menu style — ContextMenuStrip paints the 2010 grey gradient rectangle with square corners
/// and thin blue selection, regardless of Segoe UI Variable elsewhere. This renders menus like Windows 11's own
/// menus and context menu: one flat surface with rounded edges, rounded selection, comfortably spaced text, fluent
/// icons where one exists. Background and drawing only; Windows draws the actual (rounded) window edge itself.
/// </summary>
internal sealed class ModernMenuRenderer : ToolStripProfessionalRenderer
{
    /// <summary>
    /// Read once per process; Windows 11 starts at build 22000.
    /// </summary>
    static readonly bool RoundedBySystem = Environment.OSVersion.Version.Build >= 22000;   // Windows 11 shaves WS_POPUP windows' corners itself

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        // In high contrast this is the system menu colour; otherwise it is a fixed grey for the
        // theme.
        using var brush = new SolidBrush(MenuColors.Background(dark));
        e.Graphics.FillRectangle(brush, e.AffectedBounds);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        // Windows 11 rounds the window itself (half-pixel highlight hairline) — a second outline around the rounding
        // just doubles it. Older Windows has the square shadow edge, which the rounding covers; draw a hairline then.
        if (RoundedBySystem)
            return;
        // Inset by one pixel so the right and bottom lines fall inside the strip.
        using var pen = new Pen(dark ? Color.FromArgb(70, 70, 70) : Color.FromArgb(214, 214, 214));
        e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
    }

    /// <summary>
    /// Left empty so the base renderer's image column is never painted.
    /// </summary>
    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
    {
        // Windows 11's context menu has no image column — icons sit in the same left insets as the text.
    }

    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // A square one pixel inside the image box, with corners 30% of its height, holds the check
        // glyph one pixel further in.
        var r = RectangleF.Inflate(e.ImageRectangle, -1, -1);
        using (var path = Ui.RoundRect(r, r.Height * 0.30f))
        {
            using (var paint = new SolidBrush(SystemTheme.HighContrast ? SystemColors.Highlight : SystemTheme.Accent))
                g.FillPath(paint, path);
            Icons.Draw(g, RectangleF.Inflate(r, -1, -1),
                SystemTheme.HighContrast ? SystemColors.HighlightText : Color.White, Icons.Check, 2.6f);
        }
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        // Items that are not highlighted, and disabled ones, paint nothing here and show the
        // strip's background.
        if (!e.Item.Selected || !e.Item.Enabled)
            return;
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Scale is 1 when the item has no owner; at 144 DPI it is 1.5, giving a 6-pixel side
        // inset, 1.5-pixel top and bottom insets and a 7.5-pixel radius.
        var scale = e.Item.Owner is { } o ? Dpi.Of(o) / 96f : 1f;
        using var path = Ui.RoundRect(new RectangleF(4 * scale, 1 * scale, e.Item.Width - 8 * scale, e.Item.Height - 2 * scale), 5 * scale);
        // Since Windows 10 apps context menus highlight with a translucent tint of the text color, not the accent color.
        using var fill = new SolidBrush(SystemTheme.HighContrast ? SystemColors.Highlight : dark ? Color.FromArgb(24, 255, 255, 255) : Color.FromArgb(14, 0, 0, 0));
        g.FillPath(fill, path);
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Disabled wins first, then high-contrast selection takes the highlight text colour, and
        // everything else uses the normal foreground.
        e.TextColor = !e.Item.Enabled ? Muted : SystemTheme.HighContrast && e.Item.Selected ? SystemColors.HighlightText : Fore;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        e.ArrowColor = Fore;
        base.OnRenderArrow(e);
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        var y = e.Item.Height / 2;
        using var pen = new Pen(dark ? Color.FromArgb(60, 60, 60) : Color.FromArgb(226, 226, 226));
        // A horizontal line across the middle of the item, 10 pixels in from each side.
        e.Graphics.DrawLine(pen, 10, y, e.Item.Width - 10, y);
    }

    internal static void OnMenuHandleCreated(object? sender, EventArgs e)
    {
        if (sender is Control control)
            Native.ApplyWindowChrome(control.Handle, SystemTheme.Dark, 2, false);
    }

    /// <summary>
    /// Turning off RoundedEdges stops the base renderer from clipping corners of its own.
    /// </summary>
    public ModernMenuRenderer() : base(new MenuColors(SystemTheme.Dark)) => RoundedEdges = false;

    /// <summary>
    /// Field initialisers run before the constructor body, so this matches the theme passed to the
    /// colour table; a later theme change needs a new renderer.
    /// </summary>
    readonly bool dark = SystemTheme.Dark;
    Color Fore => SystemTheme.HighContrast ? SystemColors.MenuText : dark ? Color.FromArgb(242, 242, 242) : Color.FromArgb(26, 26, 26);
    Color Muted => dark ? Color.FromArgb(150, 150, 150) : Color.FromArgb(130, 130, 130);

    /// <summary>Applies the modern renderer to this menu and all of its sub-menus as they open.</summary>
    public static void Attach(ToolStripDropDown menu)
    {
        // Does not set a renderer; it only subscribes to HandleCreated, and only for submenus
        // present when it is called.
        menu.HandleCreated += OnMenuHandleCreated;
        foreach (var item in menu.Items.OfType<ToolStripMenuItem>())
            if (item.HasDropDownItems || item.DropDownItems.Count > 0)
                Attach(item.DropDown);
    }

    // The base color table supplies the unhandled decoration colors (gutter, overflow arrows, …) in one consistent palette.
    sealed class MenuColors : ProfessionalColorTable
    {
        readonly bool dark;
        /// <summary>
        /// UseSystemColors is off so the overridden colours below are used instead of system ones.
        /// </summary>
        public MenuColors(bool dark) { this.dark = dark; UseSystemColors = false; }

        public static Color Background(bool dark) =>
            SystemTheme.HighContrast ? SystemColors.Menu : dark ? Color.FromArgb(44, 44, 44) : Color.FromArgb(249, 249, 249);
        public override Color ToolStripDropDownBackground => Background(dark);
        public override Color ImageMarginGradientBegin => Background(dark);
        public override Color ImageMarginGradientMiddle => Background(dark);
        public override Color ImageMarginGradientEnd => Background(dark);
        public override Color MenuBorder => Background(dark);
        public override Color MenuItemBorder => Color.Transparent;
        /// <summary>
        /// The selected colour matches the background, so the base class adds nothing under the
        /// renderer's own tint.
        /// </summary>
        public override Color MenuItemSelected => Background(dark);   // selection is drawn by the renderer itself
    }
}
