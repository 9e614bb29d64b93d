/*
 * Defines text alignment and the four ways a text shape can be painted.
 */
namespace LiteShot.Overlay;

enum TextAlign { Left, Center, Right }

/// <summary>How a text paints: bare, or with a surface behind or around it — a
/// floating, non-prose caption has to read over any ground it lands on.</summary>
enum TextLook { Plain, Outline, Label, Shadow }
