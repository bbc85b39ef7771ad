// 代役: Windows.Graphics.Imaging.SoftwareBitmap。OCR に渡す画素（BGRA 8 ビット、プリマルチ済み）を持つだけ。
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging;

public enum BitmapPixelFormat { Bgra8 = 87 }

public enum BitmapAlphaMode { Premultiplied = 0 }

public sealed class SoftwareBitmap : IDisposable
{
    private SoftwareBitmap(byte[] pixels, int width, int height)
    {
        Pixels = pixels;
        PixelWidth = width;
        PixelHeight = height;
    }

    public int PixelWidth { get; }
    public int PixelHeight { get; }

    /// <summary>詰めて並べた BGRA。</summary>
    internal byte[] Pixels { get; }

    /// <summary>
    /// Format and alpha are ignored and the buffer must come from this stub's AsBuffer; the real
    /// method accepts any IBuffer.
    /// </summary>
    public static SoftwareBitmap CreateCopyFromBuffer(IBuffer source, BitmapPixelFormat format, int width, int height, BitmapAlphaMode alpha)
    {
        var data = ((ArrayBuffer)source).Data;
        if (width <= 0 || height <= 0 || data.Length < (long)width * height * 4)
            throw new ArgumentException("画素の大きさが正しくありません。");
        var copy = new byte[width * height * 4];
        Buffer.BlockCopy(data, 0, copy, 0, copy.Length);
        return new SoftwareBitmap(copy, width, height);
    }

    public void Dispose() { }
}
