/*
 * Encodes a premultiplied BGRA buffer with PngEncoder under several filter and compression
 * settings and decodes it with System.Drawing to check every pixel. The buffer's stride has 8
 * bytes of padding per row, so the encoder must step by stride and not by width times four.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using Capture.Imaging;
using Xunit;

namespace Capture.Tests.Imaging;

public class PngEncoderTests
{
    [Theory]
    [InlineData(PngFilter.None, CompressionLevel.Fastest, false)]
    [InlineData(PngFilter.Sub, CompressionLevel.Optimal, false)]
    [InlineData(PngFilter.Up, CompressionLevel.NoCompression, true)]
    public void Encoded_png_reads_back_with_the_same_pixels(PngFilter filter, CompressionLevel level, bool alpha)
    {
        // 行の詰め物がある Stride で、不透明な画素と半透明の画素を混ぜる。
        int w = 37, h = 11, stride = w * 4 + 8;
        var px = new PixelBuffer(w, h, stride, new byte[stride * h]);
        // A fixed seed gives the same pixel values on every run.
        var rnd = new Random(1);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int o = y * stride + x * 4;
                byte a = alpha && x % 3 == 0 ? (byte)128 : (byte)255;
                // Colour bytes are premultiplied, scaled by alpha / 255: a value of 200 at alpha
                // 128 is stored as 100.
                for (int c = 0; c < 3; c++) px.Pixels[o + c] = (byte)(rnd.Next(256) * a / 255);
                px.Pixels[o + 3] = a;
            }
        var ms = new MemoryStream();
        PngEncoder.Encode(px, ms, new PngOptions(filter, level, alpha));
        ms.Position = 0;
        using var bmp = new Bitmap(ms);
        Assert.Equal((w, h), (bmp.Width, bmp.Height));
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int o = y * stride + x * 4;
                var c = bmp.GetPixel(x, y);
                byte a = px.Pixels[o + 3];
                Assert.Equal(a, c.A);
                // プリマルチ済みに戻して比べる（半透明は丸めで ±1）。
                Assert.InRange(c.B * a / 255 - px.Pixels[o], -1, 1);
                Assert.InRange(c.G * a / 255 - px.Pixels[o + 1], -1, 1);
                Assert.InRange(c.R * a / 255 - px.Pixels[o + 2], -1, 1);
            }
    }
}
