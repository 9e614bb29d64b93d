/*
 * Provides the BGRA pixel arithmetic behind the shield: each pixel is 4 bytes with B, G and R at
 * offsets 0 to 2, and rows are stride bytes apart. CellMeans averages a grid of cells that can be
 * fractional in size and position, using per-axis overlap lists built by Coverage. ToPlanes turns
 * a window into three float planes by a straight copy, by area averaging or by bilinear sampling.
 * IsFlat rejects windows with little contrast. GaussianBlur smooths one float plane in place with
 * BoxLine passes. No state is kept between calls.
 */
using System.Drawing;

namespace LiteShot.Core;

/// <summary>BGRA pixel helpers shared by blur, shield, detection and blending.</summary>
internal static class Pixels
{
    /// <summary>Area-averaged colour of every cell of a grid over the region starting at
    /// (left, top) in pixels.</summary>
    public static float[] CellMeans(
        ReadOnlySpan<byte> bgra, int width, int height, int stride,
        float left, float top, float cellW, float cellH, int cols, int rows)
    {
        // Overlap is worked out once per axis, so a cell's pixels are its column list crossed with
        // its row list, and each pixel's weight is its horizontal overlap times its vertical
        // overlap.
        var colCover = Coverage(left, cellW, cols, width);
        var rowCover = Coverage(top, cellH, rows, height);
        var outMeans = new float[cols * rows * 3];

        for (var row = 0; row < rows; row++)
        {
            for (var col = 0; col < cols; col++)
            {
                double r = 0, g = 0, b = 0, weight = 0;
                // The weights always sum to the cell area. With left 0.5 and cellW 2, column 0
                // spans [0.5, 2.5), so pixels 0, 1 and 2 weigh 0.5, 1 and 0.5. Pixels outside the
                // image are clamped to the edge, so edge colours repeat.
                foreach (var (py, hy) in rowCover[row])
                {
                    var rowOffset = py * stride;
                    foreach (var (px, hx) in colCover[col])
                    {
                        double w = hx * hy;
                        var i = rowOffset + px * 4;
                        r += w * bgra[i];
                        g += w * bgra[i + 1];
                        b += w * bgra[i + 2];
                        weight += w;
                    }
                }

                // The output is row-major, with three floats per cell kept in source B, G, R
                // order.
                var k = (row * cols + col) * 3;
                outMeans[k] = (float)(r / weight);
                outMeans[k + 1] = (float)(g / weight);
                outMeans[k + 2] = (float)(b / weight);
            }
        }

        return outMeans;
    }

    /// <summary>Writes the window of a BGRA capture scaled to (sw, sh) as the float plane layout
    /// the models expect (plane order B, G, R). Downscaling averages (area coverage); upscaling
    /// bilinear-interpolates.</summary>
    public static void ToPlanes(
        ReadOnlySpan<byte> bgra,
        int width,
        int height,
        int stride,
        Rectangle window,
        int sw,
        int sh,
        float[] planes,
        int planeWidth,
        int planeSize)
    {
        // The same-size path copies pixels with no clamping, so the window must lie inside the
        // image.
        if (sw == window.Width && sh == window.Height)
        {
            for (var y = 0; y < sh; y++)
            for (var x = 0; x < sw; x++)
            {
                var i = (window.Y + y) * stride + (window.X + x) * 4;
                // Planes are planeWidth wide, which can exceed sw, so the columns beyond sw are
                // left as the caller had them.
                var o = y * planeWidth + x;
                planes[o] = bgra[i];
                planes[planeSize + o] = bgra[i + 1];
                planes[2 * planeSize + o] = bgra[i + 2];
            }

            return;
        }

        // A shrink on either axis takes the area path for both axes. An axis that enlarges still
        // works there, because cells smaller than a pixel get fractional coverage. For example,
        // 640x480 into 320x240 averages 2x2 blocks.
        if (sw < window.Width || sh < window.Height)
        {
            var means = CellMeans(
                bgra,
                width,
                height,
                stride,
                window.X,
                window.Y,
                (float)window.Width / sw,
                (float)window.Height / sh,
                sw,
                sh);
            for (var y = 0; y < sh; y++)
            for (var x = 0; x < sw; x++)
            {
                var mi = (y * sw + x) * 3;
                var o = y * planeWidth + x;
                planes[o] = means[mi];
                planes[planeSize + o] = means[mi + 1];
                planes[2 * planeSize + o] = means[mi + 2];
            }

            return;
        }

        // Output pixel centres map back with the half-pixel rule. At scale 0.5, output x 0 lands
        // on source -0.25, which clamps to pixel 0, so the edges repeat instead of reading outside
        // the image.
        var sx = (float)window.Width / sw;
        var sy = (float)window.Height / sh;
        for (var y = 0; y < sh; y++)
        {
            var srcY = window.Y + (y + 0.5f) * sy - 0.5f;
            var y0 = (int)MathF.Floor(srcY);
            var fy = srcY - y0;
            var row0 = Math.Clamp(y0, 0, height - 1) * stride;
            var row1 = Math.Clamp(y0 + 1, 0, height - 1) * stride;
            for (var x = 0; x < sw; x++)
            {
                var srcX = window.X + (x + 0.5f) * sx - 0.5f;
                var x0 = (int)MathF.Floor(srcX);
                var fx = srcX - x0;
                var px0 = Math.Clamp(x0, 0, width - 1) * 4;
                var px1 = Math.Clamp(x0 + 1, 0, width - 1) * 4;
                var o = y * planeWidth + x;
                for (var c = 0; c < 3; c++)
                {
                    var top = bgra[row0 + px0 + c] * (1 - fx) + bgra[row0 + px1 + c] * fx;
                    var bot = bgra[row1 + px0 + c] * (1 - fx) + bgra[row1 + px1 + c] * fx;
                    planes[c * planeSize + o] = top * (1 - fy) + bot * fy;
                }
            }
        }
    }

    /// <summary>True when a window is one flat tone and so cannot contain a face.</summary>
    public static bool IsFlat(ReadOnlySpan<byte> bgra, int stride, Rectangle window)
    {
        var lo = 255;
        var hi = 0;
        // Only every third pixel on each axis is sampled. Luma is the integer (B + 2G + R) / 4,
        // and a spread above 16 levels ends the scan early.
        for (var y = window.Top; y < window.Bottom; y += 3)
        {
            for (var x = window.Left; x < window.Right; x += 3)
            {
                var i = y * stride + x * 4;
                var luma = (bgra[i] + 2 * bgra[i + 1] + bgra[i + 2]) / 4;
                lo = Math.Min(lo, luma);
                hi = Math.Max(hi, luma);
                if (hi - lo > 16) return false;
            }
        }

        return true;
    }

    /// <summary>For each of `count` cells spanning [start, start + count * cell), the source pixels
    /// it covers with the area each contributes. Coverage is weighted, so cells do not snap to
    /// pixel boundaries.</summary>
    private static (int Pixel, float Area)[][] Coverage(float start, float cell, int count, int size)
    {
        var cover = new (int, float)[count][];
        var covered = new List<(int, float)>();
        for (var i = 0; i < count; i++)
        {
            var a = start + i * cell;
            var b = a + cell;
            covered.Clear();
            // The scan starts at the pixel that holds a and stops before b, so a cell ending
            // exactly on a boundary adds no zero-width pixel. The width test drops any other zero
            // overlap.
            for (var p = (int)MathF.Floor(a); p < b; p++)
            {
                var width = MathF.Min(b, p + 1) - MathF.Max(a, p);
                if (width > 0) covered.Add((Math.Clamp(p, 0, size - 1), width));
            }

            // The list is reused for every cell, so its contents are copied into a fresh array
            // here.
            cover[i] = [.. covered];
        }

        return cover;
    }

    /// <summary>Separable Gaussian blur approximated by three box passes along each axis, with the
    /// edges clamped; a sigma too small for a one-pixel box leaves the plane unchanged.</summary>
    public static void GaussianBlur(float[] plane, int width, int height, float sigma)
    {
        // Box width comes from the three-box rule d = floor(sigma * 3 * sqrt(2 pi) / 4 + 0.5). For
        // example, sigma 3 gives floor(5.64 + 0.5) = 6. Any sigma below about 0.27 gives 0 and
        // returns at once.
        var diameter = (int)MathF.Floor(sigma * 3f * MathF.Sqrt(2f * MathF.PI) / 4f + 0.5f);
        if (diameter < 1) return;

        var half = (diameter - 1) / 2;
        // An odd d gives three centred boxes. An even d has no centre pixel, so the first two
        // passes lean opposite ways to cancel the shift, and the third is d + 1 wide.
        var widths = diameter % 2 == 1
            ? new (int Left, int Right)[] { (half, half), (half, half), (half, half) }
            : new (int Left, int Right)[] { (diameter / 2, diameter / 2 - 1), (diameter / 2 - 1, diameter / 2), (diameter / 2, diameter / 2) };
        // A single scratch line, sized for the longer axis, serves every row pass and every column
        // pass.
        var line = new float[Math.Max(width, height)];

        foreach (var (l, r) in widths)
        {
            for (var y = 0; y < height; y++)
            {
                BoxLine(plane, y * width, 1, width, l, r, line);
            }
        }

        foreach (var (l, r) in widths)
        {
            for (var x = 0; x < width; x++)
            {
                BoxLine(plane, x, width, height, l, r, line);
            }
        }
    }

    /// <summary>One box pass over a row or column of `count` values `step` apart, reading the
    /// originals from `line` so the running sum is not fed its own output.</summary>
    private static void BoxLine(float[] data, int start, int step, int count, int left, int right, float[] line)
    {
        for (var i = 0; i < count; i++)
        {
            line[i] = data[start + i * step];
        }

        // The running sum starts as the window around index 0. Out-of-range indices are clamped to
        // the ends, so edge values count repeatedly.
        double sum = 0;
        for (var i = -left; i <= right; i++)
        {
            sum += line[Math.Clamp(i, 0, count - 1)];
        }

        float size = left + right + 1;
        for (var i = 0; i < count; i++)
        {
            data[start + i * step] = (float)(sum / size);
            // The window slides by adding the clamped value entering at i + right + 1 and removing
            // the one leaving at i - left. Each output therefore stays the mean of exactly left +
            // right + 1 values.
            sum += line[Math.Min(i + right + 1, count - 1)] - line[Math.Max(i - left, 0)];
        }
    }
}
