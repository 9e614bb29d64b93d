/*
 * Shapes available for the shield drawn over a found face.
 */
namespace LiteShot.Core;

public enum ShieldShape { Ellipse, Rect }
