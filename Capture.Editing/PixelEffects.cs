/*
 * Applies the two region effects, mosaic and blur, directly to a pixel buffer with 4 bytes per
 * pixel in B, G, R, A order. ApplyRegionEffects clones the original bytes and walks the document
 * items in order. Each effect therefore sees the output of earlier ones, the caller's buffer is
 * left as it was, and other item kinds are skipped. Both effects clip their rectangle to the image
 * first and use no randomness.
 */
using Capture.Imaging;

namespace Capture.Editing;

/// <summary>ぼかしとモザイクの画素処理。
/// 書き出しとプレビューの両方から呼ぶので、結果はバイト単位で一致する（書き出しの再現性）。</summary>
public static class PixelEffects
{
    public const int MinBlockSize = 8;
    public const int MaxBlockSize = 128;

    /// <summary>モザイク: 矩形内を blockSize 画素のブロックで平均化する。画像の外にかかる矩形は外の部分を無視する。決定的（乱数なし）。</summary>
    public static void Pixelate(PixelBuffer image, RectI area, int blockSize)
    {
        // Block sizes outside 8–128 are clamped into that range rather than rejected.
        var size = Math.Clamp(blockSize, MinBlockSize, MaxBlockSize);
        var clipped = area.Intersect(new RectI(0, 0, image.Width, image.Height));
        if (clipped.IsEmpty)
        {
            return;
        }
        var bytes = image.Pixels;
        var stride = image.Stride;
        // Blocks start at the clipped rectangle's corner, not at the image origin, and the last
        // row and column of blocks shrink to fit: a width of 20 with size 8 gives blocks of 8, 8
        // and 4.
        for (var by = clipped.Y; by < clipped.Bottom; by += size)
        {
            var h = Math.Min(size, clipped.Bottom - by);
            for (var bx = clipped.X; bx < clipped.Right; bx += size)
            {
                var w = Math.Min(size, clipped.Right - bx);
                long b = 0, g = 0, r = 0, a = 0;
                for (var y = by; y < by + h; y++)
                {
                    var row = y * stride;
                    for (var x = bx; x < bx + w; x++)
                    {
                        var i = row + x * 4;
                        b += bytes[i];
                        g += bytes[i + 1];
                        r += bytes[i + 2];
                        a += bytes[i + 3];
                    }
                }
                var n = w * h;
                // Integer division truncates each average, so a channel sum of 1023 over 4 pixels
                // gives 255.
                var avgB = (byte)(b / n);
                var avgG = (byte)(g / n);
                var avgR = (byte)(r / n);
                var avgA = (byte)(a / n);
                for (var y = by; y < by + h; y++)
                {
                    var row = y * stride;
                    for (var x = bx; x < bx + w; x++)
                    {
                        var i = row + x * 4;
                        bytes[i] = avgB;
                        bytes[i + 1] = avgG;
                        bytes[i + 2] = avgR;
                        bytes[i + 3] = avgA;
                    }
                }
            }
        }
    }

    /// <summary>ぼかし: 矩形内を半径 radius 画素の箱ぼかし 3 回（正規化移動平均）。矩形の外側も画像内なら
    /// 3r まで参照し、作業用の小窓の外は小窓内の最寄りの画素で埋める。書き換えるのは矩形内だけ。決定的。</summary>
    public static void Blur(PixelBuffer image, RectI area, int radius)
    {
        var r = Math.Clamp(radius, 1, 64);
        var clipped = area.Intersect(new RectI(0, 0, image.Width, image.Height));
        if (clipped.IsEmpty)
        {
            return;
        }
        // 作業用の小窓: 矩形の外側に 3r だけ広げた領域（箱ぼかし 3 回ぶん）。画像の外は参照しない。
        var pad = r * 3;
        // With r 5 the window reaches 15 pixels past each side and is then cut back to the image,
        // so near an image edge it is narrower on that side.
        var window = new RectI(clipped.X - pad, clipped.Y - pad, clipped.Width + 2 * pad, clipped.Height + 2 * pad)
            .Intersect(new RectI(0, 0, image.Width, image.Height));
        var ww = window.Width;
        var wh = window.Height;
        // The window is copied into floats so that the six passes do not round between them.
        var src = new float[ww * wh * 4];
        for (var y = 0; y < wh; y++)
        {
            var srcRow = (window.Y + y) * image.Stride + window.X * 4;
            for (var x = 0; x < ww * 4; x++)
            {
                src[y * ww * 4 + x] = image.Pixels[srcRow + x];
            }
        }
        var tmp = new float[src.Length];
        // Each pass goes horizontally into tmp and vertically back into src, so after three passes
        // the result is in src.
        for (var pass = 0; pass < 3; pass++)
        {
            BoxHorizontal(src, tmp, ww, wh, r);
            BoxVertical(tmp, src, ww, wh, r);
        }
        // 矩形内だけを書き戻す（矩形外には影響させない）。
        for (var y = clipped.Y; y < clipped.Bottom; y++)
        {
            var dstRow = y * image.Stride;
            var winY = y - window.Y;
            for (var x = clipped.X; x < clipped.Right; x++)
            {
                var winX = x - window.X;
                var si = (winY * ww + winX) * 4;
                var di = dstRow + x * 4;
                for (var c = 0; c < 4; c++)
                {
                    // Values are rounded and clamped to a byte only at this point.
                    image.Pixels[di + c] = (byte)Math.Clamp((int)Math.Round(src[si + c]), 0, 255);
                }
            }
        }
    }

    private static void BoxHorizontal(float[] src, float[] dst, int w, int h, int r)
    {
        var inv = 1f / (2 * r + 1);
        for (var y = 0; y < h; y++)
        {
            for (var c = 0; c < 4; c++)
            {
                // 端は原本から足りない分を参照しない: 窓の外は窓内の最寄り画素で埋める（clamp）。
                float sum = 0;
                // The starting sum covers offsets -r to r around column 0 with clamped indexes, so
                // the first pixel of the row is counted r+1 times.
                for (var k = -r; k <= r; k++)
                {
                    var x1 = Math.Clamp(k, 0, w - 1);
                    sum += src[(y * w + x1) * 4 + c];
                }
                for (var x = 0; x < w; x++)
                {
                    dst[(y * w + x) * 4 + c] = sum * inv;
                    // The running sum slides one column per step by adding the entering pixel and
                    // removing the leaving one, both clamped to the row. Each output therefore
                    // costs the same whatever r is.
                    var add = Math.Min(x + r + 1, w - 1);
                    var sub = Math.Max(x - r, 0);
                    sum += src[(y * w + add) * 4 + c] - src[(y * w + sub) * 4 + c];
                }
            }
        }
    }

    private static void BoxVertical(float[] src, float[] dst, int w, int h, int r)
    {
        var inv = 1f / (2 * r + 1);
        for (var x = 0; x < w; x++)
        {
            for (var c = 0; c < 4; c++)
            {
                float sum = 0;
                for (var k = -r; k <= r; k++)
                {
                    var y1 = Math.Clamp(k, 0, h - 1);
                    sum += src[(y1 * w + x) * 4 + c];
                }
                for (var y = 0; y < h; y++)
                {
                    dst[(y * w + x) * 4 + c] = sum * inv;
                    // This is the same clamped running sum as the horizontal pass, applied down
                    // each column.
                    var add = Math.Min(y + r + 1, h - 1);
                    var sub = Math.Max(y - r, 0);
                    sum += src[(add * w + x) * 4 + c] - src[(sub * w + x) * 4 + c];
                }
            }
        }
    }

    /// <summary>編集文書から原本へ、モザイクとぼかしの領域効果だけを適用する（書き出し・プレビューの意味契約）。</summary>
    public static PixelBuffer ApplyRegionEffects(PixelBuffer original, EditDocument doc)
    {
        var image = new PixelBuffer(original.Width, original.Height, original.Stride, (byte[])original.Pixels.Clone());
        foreach (var item in doc.Items)
        {
            switch (item)
            {
                case PixelateItem pixelate:
                    Pixelate(image, pixelate.Rect.ToOuterRectI(), pixelate.BlockSize);
                    break;
                case BlurItem blur:
                    Blur(image, blur.Rect.ToOuterRectI(), blur.Radius);
                    break;
            }
        }
        return image;
    }
}
