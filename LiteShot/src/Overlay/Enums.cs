/*
 * Enumerations for the overlay: drawing tools, drag modes, and text style and alignment.
 */
namespace LiteShot.Overlay;

internal enum Tool
{
    None, Pen, Line, Arrow, Rect, Ellipse, Marker, Text, Counter, Pixelate, BlurBrush
}

internal enum DragMode
{
    None, NewSelection, MoveSelection, Resize, Draw, MoveShape
}

internal enum TextLook { Plain, Outline, Label, Shadow }

internal enum TextAlign { Left, Center, Right }
