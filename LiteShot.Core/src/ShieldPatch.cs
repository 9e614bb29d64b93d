using System.Drawing;

namespace LiteShot.Core;

/// <summary>Pixels a redaction left: the shield and the pixel effect share it.</summary>
public sealed record ShieldPatch(Rectangle Area, byte[] Pixels);
