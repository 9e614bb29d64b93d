/*
 * Finds faces in a BGRA frame by running one ONNX model over many windows: full-resolution
 * overlapping tiles, double-scale tiles for small faces that skip flat areas, and shrunken
 * whole-image views for large faces. Each pass resizes its window, pads it to multiples of 32,
 * runs the shared session and decodes every stride's grid into image-coordinate boxes with five
 * landmarks. Passes run in parallel over one copied pixel array. Faces kept below their pass's
 * threshold are weak: they are merged, dropped where a sure face covers them, and kept only if
 * found again in a mirrored crop. Sure and confirmed faces then go through one last overlap
 * suppression.
 */
using System.Buffers;
using System.Drawing;
using Microsoft.ML.OnnxRuntime;

namespace LiteShot.Core;

/// <summary>YuNet (OpenCV's face detector), run from one embedded ONNX model with no OpenCV runtime.</summary>
public sealed class YuNetDetector : IDisposable
{
    private readonly InferenceSession session;
    private readonly string input;

    /// <summary>
    /// SmallFace caps face height on the double-scale tiles, ProfileScore is the lower threshold
    /// that lets turned faces through, ProfileTurn is the least absolute Turn a sub-threshold face
    /// needs to survive, and MirrorScore is both the mirror pass's threshold and an overlap cutoff
    /// in Detect and Suppress.
    /// </summary>
    private const float SmallFace = 40f, ProfileScore = 0.35f, ProfileTurn = 0.12f, MirrorScore = 0.3f;

    /// <summary>
    /// Each stride needs outputs named cls_, obj_, bbox_ and kps_ with that suffix; all divide the
    /// padding multiple of 32, so the grids come out whole.
    /// </summary>
    private static readonly int[] Strides = { 8, 16, 32 };

    public YuNetDetector() : this(LoadModel()) { }

    public YuNetDetector(byte[] model)
    {
        // Each run gets few threads because Detect already runs several passes on this session at
        // once.
        using var o = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            InterOpNumThreads = 1,
            IntraOpNumThreads = 2,
        };
        session = new InferenceSession(model, o);
        input = session.InputNames[0];
    }

    static byte[] LoadModel()
    {
        // A missing resource throws here, so no detector is built without a model.
        using var s = typeof(YuNetDetector).Assembly.GetManifestResourceStream("LiteShot.Core.yunet.onnx")
            ?? throw new InvalidOperationException("The YuNet model isn't embedded.");
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>Everything it can see, no matter how small.</summary>
    public List<DetectedFace> Detect(ReadOnlySpan<byte> bgra, int width, int height, int stride, float minScore = 0.6f)
    {
        var passes = new List<Pass>();

        // The whole image in overlapping tiles at full resolution.
        passes.AddRange(Tiles(width, height, 1f, 1600, 320, float.MaxValue, minScore, ProfileScore));

        // Tiles at double scale for small faces, with a lower score threshold.
        foreach (var pass in Tiles(width, height, 2f, 1024, 96, SmallFace, minScore * 0.8f, 0f))
        {
            // It won't be a face when the tile is all wall.
            if (!Pixels.IsFlat(bgra, stride, pass.Window)) passes.Add(pass);
        }

        // Downscaled views of the whole image for large faces.
        for (var scale = 0.25f; Math.Min(width, height) * scale * 4 > 300; scale /= 4)
        {
            var sw = (int)MathF.Round(width * scale);
            var sh = (int)MathF.Round(height * scale);
            // For 1920×1080 the loop adds one 480×270 view at scale 0.25, then stops because 1080
            // × 0.0625 × 4 = 270 is not above 300.
            if (Math.Min(sw, sh) < 10) break;
            passes.Add(new Pass(new Rectangle(0, 0, width, height), sw, sh, float.MaxValue, minScore, ProfileScore));
        }

        // The span can't be captured by the parallel lambdas, so the stride × height bytes are
        // copied once and shared read-only.
        var pixels = bgra[..(stride * height)].ToArray();
        var po = new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount / 2, 1, 8) };

        // One slot per pass lets threads write results without locking.
        var found = new List<(DetectedFace Face, bool Weak)>[passes.Count];
        Parallel.For(0, passes.Count, po, i => found[i] = Run(pixels, width, height, stride, passes[i]));

        var sure = found.SelectMany(f => f).Where(f => !f.Weak).Select(f => f.Face).ToList();

        // Weak candidates are merged among themselves, and any that a sure face covers by more
        // than 0.3 of the smaller area is dropped before the costly mirror check.
        var weak = Suppress(found.SelectMany(f => f).Where(f => f.Weak).Select(f => f.Face).ToList())
            .Where(c => !sure.Any(s => Overlap(s.Box, c.Box) > MirrorScore)).ToList();

        var confirmed = new bool[weak.Count];
        Parallel.For(0, weak.Count, po, i => confirmed[i] = Confirmed(pixels, width, height, stride, weak[i]));

        // The indexed Where lines each weak face up with its own confirmation flag.
        sure.AddRange(weak.Where((_, i) => confirmed[i]));
        return Suppress(sure);
    }

    /// <summary>
    /// ProfileScore of 0 turns off the lowered threshold, so such a pass never yields weak faces.
    /// </summary>
    readonly record struct Pass(Rectangle Window, int Sw, int Sh, float MaxFace, float MinScore, float ProfileScore);

    /// <summary>
    /// Tile and overlap are in scaled pixels: at scale 2, 1024 and 96 become 512-pixel windows
    /// overlapping by 48, each enlarged back to about 1024.
    /// </summary>
    static IEnumerable<Pass> Tiles(int width, int height, float scale, int tile, int overlap,
        float maxFace, float minScore, float profileScore)
    {
        foreach (var (x, w) in Split(width, tile / scale, overlap / scale))
            foreach (var (y, h) in Split(height, tile / scale, overlap / scale))
                yield return new Pass(new Rectangle(x, y, w, h),
                    Math.Max(1, (int)MathF.Round(w * scale)), Math.Max(1, (int)MathF.Round(h * scale)),
                    maxFace, minScore, profileScore);
    }

    /// <summary>Drops faces cut by a tile edge that has a neighbouring tile, faces taller than the pass
    /// allows, and faces below the pass's threshold unless they are turned away. Those below the
    /// threshold that remain are flagged as weak.</summary>
    List<(DetectedFace Face, bool Weak)> Run(byte[] pixels, int width, int height, int stride, Pass p) =>
        DetectAt(pixels, width, height, stride, p.Window, p.Sw, p.Sh,
                 p.ProfileScore > 0 ? Math.Min(p.MinScore, p.ProfileScore) : p.MinScore)
           .Where(f => { var box = f.Box; var edge = p.Window.Left > 0 && box.Left < p.Window.Left + 2
                || p.Window.Top > 0 && box.Top < p.Window.Top + 2
                || p.Window.Right < width && box.Right > p.Window.Right - 2
                || p.Window.Bottom < height && box.Bottom > p.Window.Bottom - 2;
                  // Edges are only checked where the window lies inside the image, since a
                  // neighbouring tile sees those faces whole; a face detected at the lowered
                  // threshold stays only if it is turned by at least ProfileTurn.
                  return !edge && box.Height <= p.MaxFace && (f.Score >= p.MinScore || MathF.Abs(f.Turn) >= ProfileTurn); })
           .Select(f => (f, f.Score < p.MinScore)).ToList();

    /// <summary>Mirrors the area around a weak face and looks for the face again in the mirror image,
    /// where it must overlap the reflected box. Done per candidate rather than on the whole frame.</summary>
    bool Confirmed(byte[] pixels, int width, int height, int stride, DetectedFace candidate)
    {
        var box = candidate.Box;
        // Growing the box by 0.75 of its size on each side gives a crop about 2.5 times the face,
        // clipped to the image.
        var crop = Rectangle.Intersect(Rectangle.Round(RectangleF.Inflate(box, box.Width * 0.75f, box.Height * 0.75f)),
                                       new Rectangle(0, 0, width, height));
        // A crop under 8 pixels on a side counts as unconfirmed.
        if (crop.Width < 8 || crop.Height < 8) return false;

        var mirror = new byte[crop.Width * crop.Height * 4];
        for (var y = 0; y < crop.Height; y++)
            for (var x = 0; x < crop.Width; x++)
                Buffer.BlockCopy(pixels, (crop.Y + y) * stride + (crop.Right - 1 - x) * 4,
                                 mirror, (y * crop.Width + x) * 4, 4);

        // Scaled so the face is about 100 pixels tall, within a quarter to double size.
        var scale = Math.Clamp(100f / box.Height, 0.25f, 2f);
        // A 40-pixel face asks for scale 2.5, clamped to 2, so a 100×100 crop becomes 200×200.
        var mw = Math.Max(1, (int)MathF.Round(crop.Width * scale));
        var mh = Math.Max(1, (int)MathF.Round(crop.Height * scale));

        // With crop X 100 and width 100, a box spanning 150 to 180 reflects to 20 to 50 in crop
        // coordinates.
        var mirrored = new RectangleF(crop.Right - box.Right, box.Y - crop.Y, box.Width, box.Height);
        // The window starts at the origin, so found boxes are in crop coordinates like the
        // reflected box.
        return DetectAt(mirror, crop.Width, crop.Height, crop.Width * 4, new Rectangle(0, 0, crop.Width, crop.Height), mw, mh, MirrorScore)
            .Any(f => Overlap(f.Box, mirrored) > 0.4f);
    }

    static float Overlap(RectangleF a, RectangleF b)
    {
        var i = RectangleF.Intersect(a, b);
        // Dividing by the smaller area makes a box lying inside a larger one score 1.
        return i.IsEmpty ? 0 : i.Width * i.Height / Math.Min(a.Width * a.Height, b.Width * b.Height);
    }

    static List<(int At, int Size)> Split(int size, float max, float overlap)
    {
        if (size <= max) return [(0, size)];
        // For size 3000, max 1600 and overlap 320: n = ⌈2680 / 1280⌉ = 3 and step = ⌈3640 / 3⌉ =
        // 1214.
        var n = (int)MathF.Ceiling((size - overlap) / (max - overlap));
        var step = (int)MathF.Ceiling((size + (n - 1) * overlap) / n);
        var l = new List<(int, int)>(n);
        // Starts go 0, 894, then 1788 clamped to 1786, so the last window ends exactly at the
        // edge.
        for (var i = 0; i < n; i++) l.Add((Math.Min((int)(i * (step - overlap)), size - step), step));
        return l;
    }

    /// <summary>Runs the model on one window of the image, resized to sw × sh, and maps what it finds
    /// back to image coordinates.</summary>
    List<DetectedFace> DetectAt(ReadOnlySpan<byte> bgra, int width, int height, int stride, Rectangle window,
        int sw, int sh, float minScore)
    {
        // The model's input sides are padded up to a multiple of 32.
        var pw = (sw + 31) / 32 * 32;
        // A 480×270 view becomes a 480×288 input.
        var ph = (sh + 31) / 32 * 32;
        var plane = pw * ph;
        var data = new float[3 * plane];
        // The three channel planes of plane floats each match the 1×3×ph×pw tensor layout.
        Pixels.ToPlanes(bgra, width, height, stride, window, sw, sh, data, pw, plane);

        using var tensor = OrtValue.CreateTensorValueFromMemory(data, new long[] { 1, 3, ph, pw });
        using var ro = new RunOptions();
        using var results = session.Run(ro, new[] { input }, new[] { tensor }, session.OutputNames);

        var outputs = new Dictionary<string, OrtValue>();
        // Outputs are looked up by name, so their order in the model doesn't matter.
        for (var i = 0; i < session.OutputNames.Count; i++) outputs[session.OutputNames[i]] = results[i];

        var faces = new List<DetectedFace>();
        // A 1920-wide window run at 480 gives sx = 4, turning model pixels back into image pixels.
        var sx = (float)window.Width / sw;
        var sy = (float)window.Height / sh;
        foreach (var s in Strides)
        {
            var cols = pw / s;
            var rows = ph / s;
            var cls = outputs[$"cls_{s}"].GetTensorDataAsSpan<float>();
            var obj = outputs[$"obj_{s}"].GetTensorDataAsSpan<float>();
            var bbox = outputs[$"bbox_{s}"].GetTensorDataAsSpan<float>();
            var kps = outputs[$"kps_{s}"].GetTensorDataAsSpan<float>();

            for (var r = 0; r < rows; r++)
                for (var c = 0; c < cols; c++)
                {
                    var k = r * cols + c;
                    // Class 0.81 and objectness 0.49 give √0.3969 = 0.63.
                    var score = MathF.Sqrt(Math.Clamp(cls[k], 0f, 1f) * Math.Clamp(obj[k], 0f, 1f));
                    if (score < minScore) continue;

                    // The centre is a cell offset times stride, and the size is an exponent times
                    // stride.
                    var cx = (c + bbox[k * 4]) * s;
                    var cy = (r + bbox[k * 4 + 1]) * s;
                    var bw = MathF.Exp(bbox[k * 4 + 2]) * s;
                    var bh = MathF.Exp(bbox[k * 4 + 3]) * s;

                    var points = new PointF[5];
                    for (var j = 0; j < 5; j++)
                        points[j] = new PointF(window.X + (c + kps[k * 10 + 2 * j]) * s * sx,
                                               window.Y + (r + kps[k * 10 + 2 * j + 1]) * s * sy);

                    // Box and landmarks are scaled by sx and sy and shifted by the window origin.
                    faces.Add(new DetectedFace(
                        new RectangleF(window.X + (cx - bw / 2) * sx, window.Y + (cy - bh / 2) * sy, bw * sx, bh * sy),
                        score,
                        new FaceLandmarks(points[0], points[1], points[2], points[3], points[4])));
                }
        }
        return faces;
    }

    /// <summary>Keeps the best-scoring face of each group that overlaps by union or mostly covers the smaller one.</summary>
    static List<DetectedFace> Suppress(List<DetectedFace> faces)
    {
        var kept = new List<DetectedFace>();
        // Visiting by falling score means each kept face is the best of its group.
        foreach (var f in faces.OrderByDescending(x => x.Score))
        {
            if (!kept.Any(k =>
            {
                var i = RectangleF.Intersect(k.Box, f.Box);
                var inter = i.IsEmpty ? 0f : i.Width * i.Height;
                var ak = k.Box.Width * k.Box.Height;
                var af = f.Box.Width * f.Box.Height;
                // A face is dropped when its intersection over union with a kept face exceeds 0.3
                // or the overlap covers more than 60% of the smaller box.
                return inter / (ak + af - inter) > MirrorScore || inter / Math.Min(ak, af) > 0.6f;
            }))
                kept.Add(f);
        }
        return kept;
    }

    public void Dispose() => session.Dispose();
}
