using System.Drawing;

namespace LiteShot.Core;

/// <summary>Five keypoints of a detected face: both eyes, the nose and both mouth corners.</summary>
public readonly record struct FaceLandmarks(PointF RightEye, PointF LeftEye, PointF Nose, PointF MouthRight, PointF MouthLeft);
