using System.Drawing;

namespace LiteShot.Core;

/// <summary>A detected face in capture-frame pixels.</summary>
public readonly record struct DetectedFace(RectangleF Box, float Score, FaceLandmarks Landmarks = default)
{
    /// <summary>Nose offset from the eye midpoint, in face widths.</summary>
    public float Turn => Box.Width > 0 ? (Landmarks.Nose.X - (Landmarks.RightEye.X + Landmarks.LeftEye.X) / 2) / Box.Width : 0f;
}
