/*
 * Three box annotations that cover an area. Pixelate and blur carry a size in source pixels and
 * override IsRegionEffect to true. RedactItem instead holds a fill color and leaves IsRegionEffect
 * as inherited.
 */
namespace Capture.Editing;

/// <summary>
/// 小さなブロックに割り切る粗いモザイク。
/// </summary>
public sealed record PixelateItem : BoxItem
{
    /// <summary>ブロックの大きさ（ソース座標の px）。</summary>
    public int BlockSize { get; init; } = 12;

    public override string DisplayName => "モザイク";
    public override bool IsRegionEffect => true;
}

public sealed record BlurItem : BoxItem
{
    /// <summary>ぼかしの半径（ソース座標の px）。</summary>
    public int Radius { get; init; } = 8;

    public override string DisplayName => "ぼかし";
    public override bool IsRegionEffect => true;
}

public sealed record RedactItem : BoxItem
{
    /// <summary>塗る色（既定は文字と同じインク色）。</summary>
    public ArgbColor Color { get; init; } = Palette.Ink;
    public override string DisplayName => "塗りつぶし";
}
