/*
 * Describes a toolbar button as plain data plus callbacks, and a group as buttons sharing one
 * tone; Toolbar writes both Bounds during layout.
 */
using static LiteShot.Icons;

namespace LiteShot.Overlay;

/// <summary>One toolbar button: its face, its tip and what a click does.</summary>
internal sealed class ToolButton
{
    public RectangleF Bounds;
    public required string Tip { get; init; }
    public string? Label { get; init; }   // bottom bar: "Edit" under a pencil
    public string? Shortcut { get; init; }
    /// <summary>
    /// In logical units; Toolbar multiplies it by the scale and ignores it on a vertical bar
    /// without captions.
    /// </summary>
    public float Width { get; init; } = Toolbar.ButtonSize;  // logical: Edit's caption needs more than a square
    public Glyph? Glyph { get; init; }
    public required Action OnClick { get; init; }
    public Func<bool>? IsActive { get; init; }
    public Func<bool>? IsEnabled { get; init; }

    /// <summary>Custom art, drawn in the group's tone.</summary>
    public Action<Graphics, RectangleF, GlassTone>? CustomPaint { get; init; }

    /// <summary>Custom art fills the whole button, not the glyph box: it is the
    /// button's face. Standard glyphs keep the icon box.</summary>
    public bool PaintsFullButton { get; init; }

    /// <summary>
    /// With no delegate a button is enabled and inactive; both are evaluated on every read, so each
    /// paint reflects the current state.
    /// </summary>
    public bool Enabled => IsEnabled?.Invoke() ?? true;
    public bool Active => IsActive?.Invoke() ?? false;

    /// <summary>
    /// Example: Tip "Pen · P" with no Label gives Name "Pen"; a Tip without that separator is used
    /// whole.
    /// </summary>
    public string Name => Label ?? Tip.Split(" · ")[0];
}

/// <summary>One pill: a run of buttons chosen together, surrounded by room.</summary>
internal sealed class ToolGroup
{
    public RectangleF Bounds;
    public readonly List<ToolButton> Buttons = [];
    public GlassTone Tone;
}
