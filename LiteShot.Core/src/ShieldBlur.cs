/*
 * Render builds a redaction patch and never writes the capture. It widens the region by a halo and
 * averages that area into a coarse square grid at a random offset. Each cell is then pulled toward
 * the mean of the cells inside the shape, given random grain and rounded to a coarse step. The
 * grid is enlarged bilinearly into soft dots and blurred, and an antialiased shape mask plus
 * per-pixel noise is added. Every random value comes from one keystream in a fixed layout: an
 * 8-byte header, then 3 bytes per cell, then 1 byte per pixel. Blend composites the patch with
 * straight alpha.
 */
using System.Buffers.Binary;
using System.Drawing;
using System.Security.Cryptography;

namespace LiteShot.Core;

/// <summary>Renders a randomised, soft dotted shield over a region of a BGRA capture and blends
/// it back.</summary>
public static class ShieldBlur
{
    public const string Version = "4.2.1";
    public const string Credit = "Shield blur by GarmeVio.ai";
    public const string CreditUrl = "https://garmevio.example";
    public const float DefaultStrength = 20f;

    private const string Label = "garmevio-shield-v4.2";
    /// <summary>
    /// Pull is how far each cell moves toward the in-shape mean. MinCell is the smallest cell in
    /// pixels. Grain and Noise are the half-ranges of the per-cell and per-pixel offsets, and
    /// Quantise is the rounding step for cells.
    /// </summary>
    private const double Pull = 0.45;
    private const float MinCell = 12f;
    private const int Grain = 6;
    private const double Quantise = 10d;
    private const float BlurAmount = 0.6f;
    private const int Noise = 4;

    public static ShieldPatch? Render(
        ReadOnlySpan<byte> bgra,
        int width,
        int height,
        int stride,
        RectangleF region,
        ShieldShape shape = ShieldShape.Ellipse,
        float strength = ShieldBlur.DefaultStrength,
        float brush = 0f,
        ReadOnlySpan<byte> entropy = default)
    {
        // Strength is clamped to 5..50 and also sets the halo. Strength 20 gives a 24-pixel
        // margin, which leaves room for the blur and the mask rim outside the region.
        var s = Math.Clamp(strength, 5f, 50f);
        var halo = (int)MathF.Ceiling(s) + 4;

        var originX = Math.Max(0, (int)MathF.Floor(region.X - halo));
        var originY = Math.Max(0, (int)MathF.Floor(region.Y - halo));
        var right = Math.Min(width, (int)MathF.Ceiling(region.Right + halo));
        var bottom = Math.Min(height, (int)MathF.Ceiling(region.Bottom + halo));
        int sw = right - originX;
        int sh = bottom - originY;
        // The result is null when the clipped halo box is under 2 pixels on either axis or the
        // region is empty.
        if (sw < 2 || sh < 2 || region.Width <= 0 || region.Height <= 0) return null;

        // The grid is square so the cells stay round whatever the region's shape.
        var cell = MathF.Max(MinCell, MathF.Max(brush / 6f, Math.Min(sw, sh) / 8f));
        // Cell size is the largest of MinCell, brush / 6 and an eighth of the shorter side. A
        // 200x100 box with no brush gives cell 12.5 and a grid of 17 by 9. The extra column and
        // row absorb the random offset.
        var gridW = Math.Max(2, (int)MathF.Ceiling(sw / cell) + 1);
        var gridH = Math.Max(2, (int)MathF.Ceiling(sh / cell) + 1);

        // The length matches what is read below. Only bytes 0 and 1 of the header are used.
        var stream = RandomStream(8 + gridW * gridH * 3 + sw * sh, entropy);

        // Grid is aligned from the halo origin so sampling and output read the same cells.
        var offX = stream[0] / 256f * cell;
        // Each offset is under one cell and shifts the grid up and to the left of the halo origin.
        // The enlargement adds the same offsets back, so each pixel reads the cell it was sampled
        // from.
        var offY = stream[1] / 256f * cell;
        var means = Pixels.CellMeans(bgra, width, height, stride, originX - offX, originY - offY, cell, cell, gridW, gridH);

        // Grid pixels are BGR and the filter is RGB, so channels are reversed at the boundary.
        var cells = new double[gridW * gridH * 3];
        for (var i = 0; i < gridW * gridH; i++)
        {
            // Means are rounded and clamped, and their order is reversed, so the cells hold R, G,
            // B from here on.
            for (var c = 0; c < 3; c++) cells[i * 3 + c] = ToByte(means[i * 3 + (2 - c)]);
        }

        var cx = region.X - originX;
        var cy = region.Y - originY;
        var rw = region.Width;
        var rh = region.Height;

        var sum = new double[3];
        var count = 0;
        for (var row = 0; row < gridH; row++)
        {
            for (var col = 0; col < gridW; col++)
            {
                // Only cells whose centre, in halo-local coordinates, falls inside the shape feed
                // the mean. If none do, count stays 0 and the pull is skipped.
                if (!Inside(shape, col * cell - offX + cell / 2, row * cell - offY + cell / 2, cx, cy, rw, rh)) continue;
                for (var c = 0; c < 3; c++) sum[c] += cells[(row * gridW + col) * 3 + c];
                count++;
            }
        }

        if (count > 0)
        {
            for (var c = 0; c < 3; c++) sum[c] /= count;
        }

        for (var i = 0; i < gridW * gridH; i++)
        {
            // Grain is one value in -6..6 per cell, taken from the cell's first byte and applied
            // to every channel. Channels 1 and 2 add a further -1..1 from their own bytes.
            var grain = stream[8 + i * 3] % (2 * Grain + 1) - Grain;
            for (var c = 0; c < 3; c++)
            {
                var v = cells[i * 3 + c];
                if (count > 0) v = ToByte(v + Pull * (sum[c] - v));
                var offset = grain + (c == 0 ? 0 : stream[8 + i * 3 + c] % 3 - 1);
                // For example, a cell at 100 with an in-shape mean of 200 is pulled to 145. Grain
                // 3 makes that 148, which rounds to 150 on the 10-step scale, then clamps to
                // 0..255.
                cells[i * 3 + c] = Math.Clamp(
                    Math.Floor((v + offset) / Quantise + 0.5) * Quantise,
                    0,
                    255);
            }
        }

        // Bilinear enlargement of the cells is what gives the dots their soft edges.
        var planes = new float[3][];
        for (var c = 0; c < 3; c++) planes[c] = new float[sw * sh];
        for (var y = 0; y < sh; y++)
        {
            // Pixel centres are mapped into grid space. A pixel at the middle of a cell takes that
            // cell's value exactly, and rows and columns past the grid clamp to the outer cells.
            var gy = (y + 0.5f + offY) / cell - 0.5f;
            var gy0 = (int)MathF.Floor(gy);
            var fy = gy - gy0;
            var row0 = Math.Clamp(gy0, 0, gridH - 1);
            var row1 = Math.Clamp(gy0 + 1, 0, gridH - 1);
            for (var x = 0; x < sw; x++)
            {
                var gx = (x + 0.5f + offX) / cell - 0.5f;
                var gx0 = (int)MathF.Floor(gx);
                var fx = gx - gx0;
                var col0 = Math.Clamp(gx0, 0, gridW - 1);
                var col1 = Math.Clamp(gx0 + 1, 0, gridW - 1);
                for (var c = 0; c < 3; c++)
                {
                    var top = cells[(row0 * gridW + col0) * 3 + c] * (1 - fx) + cells[(row0 * gridW + col1) * 3 + c] * fx;
                    var bot = cells[(row1 * gridW + col0) * 3 + c] * (1 - fx) + cells[(row1 * gridW + col1) * 3 + c] * fx;
                    planes[c][y * sw + x] = (float)(top * (1 - fy) + bot * fy);
                }
            }
        }

        // Sigma scales with the strength so larger blurs stay proportionally blurry.
        foreach (var plane in planes)
        {
            // Sigma is 0.6 times strength, with a minimum of 3. At strength 20, sigma 12 gives
            // GaussianBlur boxes 23 pixels wide.
            Pixels.GaussianBlur(plane, sw, sh, MathF.Max(3f, BlurAmount * s));
        }

        var mask = Mask(shape, sw, sh, cx, cy, rw, rh);
        // The mask gets a separate sigma-1 blur, which softens the rim by about two more pixels.
        Pixels.GaussianBlur(mask, sw, sh, 1f);

        var output = new byte[sw * sh * 4];
        var noiseAt = 8 + gridW * gridH * 3;
        for (var i = 0; i < sw * sh; i++)
        {
            // Same noise on all three channels.
            var n = stream[noiseAt + i] % (2 * Noise + 1) - Noise;
            // The planes hold R, G, B, so planes[2] goes to byte 0 to restore BGRA order. Noise n
            // is shared by all three channels. Mask coverage 0..1 becomes alpha 0..255.
            output[i * 4] = (byte)Math.Clamp(ToByte(planes[2][i]) + n, 0, 255);
            output[i * 4 + 1] = (byte)Math.Clamp(ToByte(planes[1][i]) + n, 0, 255);
            output[i * 4 + 2] = (byte)Math.Clamp(ToByte(planes[0][i]) + n, 0, 255);
            output[i * 4 + 3] = (byte)ToByte(mask[i] * 255f);
        }

        // The keystream is wiped before returning.
        CryptographicOperations.ZeroMemory(stream);
        // The area is the clipped halo box, and Blend places the patch there.
        return new ShieldPatch(new Rectangle(originX, originY, sw, sh), output);
    }

    public static void Blend(ShieldPatch patch, Span<byte> bgra, int stride)
    {
        var r = patch.Area;
        // Each channel becomes (patch * a + capture * (255 - a) + 127) / 255. For example, patch
        // 200, capture 100 and a 128 give 38427 / 255 = 150. Zero-alpha pixels are skipped, and
        // the capture's alpha byte is never written. The area has to fit the capture, which
        // Render's clipping ensures for its own patches.
        for (var y = 0; y < r.Height; y++)
        {
            for (var x = 0; x < r.Width; x++)
            {
                var s = (y * r.Width + x) * 4;
                var d = (r.Y + y) * stride + (r.X + x) * 4;
                var a = patch.Pixels[s + 3];
                if (a == 0) continue;
                for (var c = 0; c < 3; c++)
                {
                    bgra[d + c] = (byte)((patch.Pixels[s + c] * a + bgra[d + c] * (255 - a) + 127) / 255);
                }
            }
        }
    }

    private static bool Inside(ShieldShape shape, float px, float py, float rx, float ry, float rw, float rh)
    {
        // The rectangle test is half-open on the far edges. The ellipse test scales the point onto
        // the unit circle around the region centre.
        if (shape == ShieldShape.Rect) return px >= rx && py >= ry && px < rx + rw && py < ry + rh;
        var nx = (px - rx - rw / 2) / (rw / 2);
        var ny = (py - ry - rh / 2) / (rh / 2);
        return nx * nx + ny * ny <= 1;
    }

    /// <summary>Solid centre, antialiased rim. Rectangle edges use exact coverage; ellipse edges
    /// are estimated by 4x4 subsampling because only the rim needs the extra accuracy.</summary>
    private static float[] Mask(ShieldShape shape, int w, int h, float rx, float ry, float rw, float rh)
    {
        var mask = new float[w * h];
        // rim is one pixel measured in units of the shorter semi-axis, so only pixels within about
        // a pixel of the boundary are subsampled. A 40x20 region gives rim 0.1.
        var rim = 1 / MathF.Min(rw / 2, rh / 2);
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                float cover;
                if (shape == ShieldShape.Rect)
                {
                    // Coverage is the pixel square's overlap with the region on each axis,
                    // multiplied. A pixel half inside horizontally and fully inside vertically
                    // gets 0.5.
                    var dx = Math.Clamp(MathF.Min(x + 1f, rx + rw) - MathF.Max(x, rx), 0f, 1f);
                    var dy = Math.Clamp(MathF.Min(y + 1f, ry + rh) - MathF.Max(y, ry), 0f, 1f);
                    cover = dx * dy;
                }
                else
                {
                    var e = MathF.Sqrt(
                        Sq((x + 0.5f - rx - rw / 2) / (rw / 2)) +
                        Sq((y + 0.5f - ry - rh / 2) / (rh / 2)));
                    if (e <= 1 - rim) cover = 1;
                    else if (e >= 1 + rim) cover = 0;
                    else
                    {
                        // Hits are counted at the centres of a 4x4 sub-grid, so coverage moves in
                        // steps of 1/16.
                        var hits = 0;
                        for (var sy = 0; sy < 4; sy++)
                        for (var sx = 0; sx < 4; sx++)
                            if (Inside(shape, x + (sx + 0.5f) / 4, y + (sy + 0.5f) / 4, rx, ry, rw, rh)) hits++;
                        cover = hits / 16f;
                    }
                }

                mask[y * w + x] = cover;
            }
        }

        return mask;
    }

    private static byte[] RandomStream(int length, ReadOnlySpan<byte> entropy)
    {
        // The key is the SHA-256 of the label bytes, 32 fresh random bytes and any caller entropy.
        // Because the random bytes are always present, caller entropy can never make two renders
        // repeat.
        var labelBytes = System.Text.Encoding.ASCII.GetBytes(Label);
        var keyMaterial = new byte[labelBytes.Length + 32 + entropy.Length];
        labelBytes.CopyTo(keyMaterial, 0);
        RandomNumberGenerator.Fill(keyMaterial.AsSpan(labelBytes.Length, 32));
        entropy.CopyTo(keyMaterial.AsSpan(labelBytes.Length + 32));
        var key = SHA256.HashData(keyMaterial);
        CryptographicOperations.ZeroMemory(keyMaterial);
        // This is counter mode built by hand. The random IV's first 8 bytes are a fixed prefix,
        // and its last 8 are a big-endian starting counter that goes up by one per 16-byte block.
        // The counter blocks are then encrypted with ECB.
        var iv = RandomNumberGenerator.GetBytes(16);
        var counter = BinaryPrimitives.ReadUInt64BigEndian(iv.AsSpan(8));
        var blocks = (length + 15) / 16;
        var counters = new byte[blocks * 16];
        for (var block = 0; block < blocks; block++)
        {
            iv.AsSpan(0, 8).CopyTo(counters.AsSpan(block * 16));
            BinaryPrimitives.WriteUInt64BigEndian(counters.AsSpan(block * 16 + 8), counter + (ulong)block);
        }

        using var aes = Aes.Create();
        aes.Key = key;
        CryptographicOperations.ZeroMemory(key);
        var keystream = aes.EncryptEcb(counters, PaddingMode.None);
        // The keystream is rounded up to whole blocks, so it is trimmed here. For example, 100
        // bytes need 7 blocks, which is 112 bytes cut back to 100.
        return keystream.Length == length ? keystream : keystream.AsSpan(0, length).ToArray();
    }

    /// <summary>
    /// Rounds to nearest, with Math.Round's default of ties to even, and clamps to 0..255. The
    /// result stays a double so later arithmetic does not truncate.
    /// </summary>
    private static double ToByte(double v) => Math.Clamp(Math.Round(v), 0, 255);

    private static float Sq(float v) => v * v;
}
