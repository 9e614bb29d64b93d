using System.Drawing;

namespace LiteShot;

/// <summary>One recognized word with its bounds.</summary>
internal readonly record struct OcrWord(string Text, RectangleF Bounds);
