/*
 * Lists the kinds of pointer drag; None is the default value.
 */
namespace LiteShot.Overlay;

enum DragMode
{
    None,
    NewSelection,
    MoveSelection,
    Resize,
    Draw,
    MoveShape,
}
