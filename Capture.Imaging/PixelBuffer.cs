namespace Capture.Imaging;

/// <summary>
/// 32 ビット BGRA（プリマルチ済み）の画素。1 画素 4 バイト、行は <see cref="Stride"/> バイトおき。
/// </summary>
public sealed class PixelBuffer(int width, int height, int stride, byte[] pixels)
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    public int Stride { get; } = stride;
    public byte[] Pixels { get; } = pixels;

    /// <summary>詰めて並べた（Stride = 幅 × 4）ゼロ埋めの画素。</summary>
    public static PixelBuffer Create(int width, int height) =>
        new(width, height, width * 4, new byte[checked(width * height * 4)]);
}
