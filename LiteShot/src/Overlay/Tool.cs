/*
 * Enumerates annotation tools; None is the first and default value.
 */
namespace LiteShot.Overlay;

/// <summary>The active annotation tool.</summary>
enum Tool
{
    None,
    Pen,
    Line,
    Arrow,
    Rect,
    Ellipse,
    Marker,
    Text,
    Counter,
    Pixelate,
    BlurBrush,
}
