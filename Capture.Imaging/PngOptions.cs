using System.IO.Compression;

namespace Capture.Imaging;

/// <summary>行ごとに掛ける PNG のフィルタ。</summary>
public enum PngFilter
{
    None,
    Sub,
    Up,
}

/// <summary>
/// PNG の書き出し設定。<paramref name="KeepAlpha"/> が false なら RGB で書く（画面の取り込みは不透明）。
/// </summary>
public sealed record PngOptions(PngFilter Filter, CompressionLevel Level, bool KeepAlpha)
{
    /// <summary>本番の既定。capture-poc の計測と同じ設定。</summary>
    public static PngOptions Default { get; } = new(PngFilter.Up, CompressionLevel.Fastest, false);
}
