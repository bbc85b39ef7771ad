/*
 * A box annotation that adds only a color, defaulting to Palette.Highlight.
 */
namespace Capture.Editing;

/// <summary>
/// 半透明の四角い帯を重ねる蛍光ペン。
/// </summary>
public sealed record HighlightItem : BoxItem
{
    public ArgbColor Color { get; init; } = Palette.Highlight;
    public override string DisplayName => "蛍光ペン";
}
