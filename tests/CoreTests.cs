/*
 * Tests ShieldBlur and YuNetDetector on made-up pixel buffers with 4 bytes per pixel in B, G, R, A
 * order and a stride of width times four. Solid builds a flat opaque picture and Paint stamps a
 * coloured rectangle onto it, so each test knows which pixels carry detail.
 */
using System.Drawing.Imaging;
using LiteShot.Core;

namespace LiteShot.Tests;

public class CoreTests
{
    /// <summary>
    /// Each pixel becomes the four bytes b, g, r, 255, so a 2×1 picture is 8 bytes.
    /// </summary>
    static byte[] Solid(int w, int h, byte b, byte g, byte r) =>
        Enumerable.Range(0, w * h).SelectMany(_ => new[] { b, g, r, (byte)255 }).ToArray();

    static void Paint(byte[] px, int w, Rectangle r, byte b, byte g, byte r2)
    {
        for (int y = r.Top; y < r.Bottom; y++)
            for (int x = r.Left; x < r.Right; x++)
            {
                // Pixel (x, y) starts at (y*w + x)*4; the alpha byte at i+3 is left at 255 from
                // Solid.
                int i = (y * w + x) * 4;
                px[i] = b; px[i + 1] = g; px[i + 2] = r2;
            }
    }

    [Fact]
    public void ShieldBlur_RenderThenBlend_ChangesOnlyAroundTheRegion()
    {
        const int w = 200, h = 120;
        var px = Solid(w, h, 30, 30, 30);
        Paint(px, w, new Rectangle(60, 40, 80, 40), 240, 240, 240);
        // The copy taken before blending is what every later comparison checks against.
        var before = (byte[])px.Clone();

        var patch = ShieldBlur.Render(px, w, h, w * 4, new RectangleF(60, 40, 80, 40), ShieldShape.Rect);
        Assert.NotNull(patch);
        Assert.True(patch!.Area.Contains(new Rectangle(60, 40, 80, 40)));
        ShieldBlur.Blend(patch, px, w * 4);

        int changedInside = 0;
        for (int y = 40; y < 80; y++)
            for (int x = 60; x < 140; x++)
                if (px[(y * w + x) * 4] != before[(y * w + x) * 4]) changedInside++;
        // More than 1600 of the 3200 pixels inside must change, judged on the blue byte only.
        Assert.True(changedInside > 80 * 40 / 2, $"only {changedInside} pixels changed inside");
        // Every pixel outside the patch area must keep its blue byte, so Blend writes nowhere
        // else.
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (!patch.Area.Contains(x, y))
                    Assert.Equal(before[(y * w + x) * 4], px[(y * w + x) * 4]);
    }

    [Fact]
    public void ShieldBlur_IsFreshEveryRender_AndNullForATinyClippedBox()
    {
        const int w = 64, h = 64;
        var px = Solid(w, h, 10, 200, 90);
        Paint(px, w, new Rectangle(16, 16, 32, 32), 250, 20, 20);
        var a = ShieldBlur.Render(px, w, h, w * 4, new RectangleF(16, 16, 32, 32))!;
        var b = ShieldBlur.Render(px, w, h, w * 4, new RectangleF(16, 16, 32, 32))!;
        Assert.Equal(a.Area, b.Area);
        // The same input and box give the same area but different pixels on each Render call.
        Assert.NotEqual(a.Pixels, b.Pixels);
        // A box wholly outside the 64×64 picture gives no patch.
        Assert.Null(ShieldBlur.Render(px, w, h, w * 4, new RectangleF(500, 500, 10, 10)));
    }

    [Fact]
    public void YuNet_FindsTheMarkedPatch_AndNothingInAPlainPicture()
    {
        const int w = 320, h = 256;
        var px = Solid(w, h, 120, 140, 150);
        using var detector = new YuNetDetector();
        Assert.Empty(detector.Detect(px, w, h, w * 4));

        Paint(px, w, new Rectangle(128, 96, 32, 32), 255, 0, 255);
        var faces = detector.Detect(px, w, h, w * 4);
        var face = Assert.Single(faces);
        var centre = new PointF(face.Box.X + face.Box.Width / 2, face.Box.Y + face.Box.Height / 2);
        // The single box's centre must fall inside the painted square, 128–160 across and 96–128
        // down.
        Assert.InRange(centre.X, 128, 160);
        Assert.InRange(centre.Y, 96, 128);
    }
}
