/*
 * Gives short, lock-scoped access to bitmap memory in 32-bit ARGB layout. It can read a whole
 * image through a callback, or build a new bitmap from a patch's packed pixel buffer.
 */
using System.Drawing.Imaging;

namespace LiteShot
{
    /// <summary>Access to a bitmap's BGRA pixels for one call.</summary>
    internal static class BitmapPixels
    {
        /// <summary>
        /// The span points into locked memory that is released as soon as the callback returns, so
        /// nothing may keep the span past the call.
        /// </summary>
        public delegate T Reader<T>(ReadOnlySpan<byte> bgra, int stride);

        /// <summary>Locks the bitmap read-only and hands its pixel span over.</summary>
        public static unsafe T Read<T>(Bitmap bitmap, Reader<T> read)
        {
            // Requesting Format32bppArgb makes GDI+ present any source format as 4 bytes per
            // pixel, stored in memory in B, G, R, A order.
            var data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // The span covers stride times height bytes. Callers should index by stride: pixel
                // (x, y) starts at y * stride + x * 4.
                var length = data.Stride * data.Height;
                return read(new ReadOnlySpan<byte>((void*)data.Scan0, length), data.Stride);
            }
            finally { bitmap.UnlockBits(data); }
        }

        /// <summary>A patch's pixels as a bitmap of its own.</summary>
        public static Bitmap ToBitmap(LiteShot.Core.ShieldPatch patch)
        {
            var area = patch.Area;
            var bitmap = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(Point.Empty, area.Size),
                ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                // Assumes Pixels holds rows packed back to back at width * 4 bytes and copies each
                // row onto the stride-spaced destination row. Example: at width 10, row 3 reads
                // from offset 120 and writes at Scan0 + 3 * stride.
                for (var row = 0; row < area.Height; row++)
                    System.Runtime.InteropServices.Marshal.Copy(patch.Pixels, row * area.Width * 4,
                        data.Scan0 + row * data.Stride, area.Width * 4);
            }
            finally { bitmap.UnlockBits(data); }
            // The caller owns the returned bitmap and must dispose it.
            return bitmap;
        }
    }
}
