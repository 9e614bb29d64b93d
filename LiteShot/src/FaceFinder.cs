/*
 * Finds faces in a bitmap with the embedded YuNet model. One detector is built on first use and
 * shared by every scan, since its session runs passes in parallel safely. Each face box is rounded,
 * widened by a tenth of its size on every side so a blur covers hair and chin, and clipped to the
 * image.
 */
using LiteShot.Core;

namespace LiteShot;

/// <summary>Face rectangles in image coordinates, for blurring.</summary>
internal static class FaceFinder
{
    /// <summary>
    /// Lazy keeps a failure too, so a detector that cannot be built is not retried on every scan.
    /// </summary>
    private static readonly Lazy<YuNetDetector> detector = new(() => new YuNetDetector());

    /// <summary>Runs on a pool thread. Throws NotSupportedException, with a message for the user,
    /// when detection cannot run in this build.</summary>
    public static Task<List<Rectangle>> FindAsync(Bitmap image) => Task.Run(() =>
    {
        YuNetDetector det;
        // A missing model or ONNX Runtime library surfaces here, in whatever exception it raises.
        try { det = detector.Value; }
        catch (Exception ex) { throw new NotSupportedException("Face detection isn't available in this build.", ex); }

        var faces = BitmapPixels.Read(image, (bgra, stride) => det.Detect(bgra, image.Width, image.Height, stride));
        var whole = new Rectangle(Point.Empty, image.Size);
        var found = new List<Rectangle>();
        foreach (var face in faces)
        {
            var r = Rectangle.Round(face.Box);
            r.Inflate(r.Width / 10, r.Height / 10);
            r.Intersect(whole);
            if (!r.IsEmpty) found.Add(r);
        }
        return found;
    });
}
