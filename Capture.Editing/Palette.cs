/*
 * Shared colors: named defaults used by annotation records, plus a nine-entry swatch list.
 */
namespace Capture.Editing;

/// <summary>図形の既定色と、9 色の色見本です。</summary>
public static class Palette
{
    public static readonly ArgbColor Red = ArgbColor.FromRgb(0xD9, 0x3A, 0x3A);
    public static readonly ArgbColor Navy = ArgbColor.FromRgb(0x24, 0x34, 0x5C);
    public static readonly ArgbColor Ink = ArgbColor.FromRgb(0x1E, 0x24, 0x33);
    public static readonly ArgbColor Highlight = new ArgbColor(0x66, 0xFF, 0xE0, 0x3D);

    /// <summary>
    /// Reuses the Red, Navy and Ink fields and ArgbColor.White, so the default colors also appear
    /// among the swatches.
    /// </summary>
    public static readonly IReadOnlyList<ArgbColor> Swatches =
    [
        Red,
        ArgbColor.FromRgb(0xE8, 0x7B, 0x1E),
        ArgbColor.FromRgb(0xF2, 0xC2, 0x1B),
        ArgbColor.FromRgb(0x2F, 0x9E, 0x63),
        ArgbColor.FromRgb(0x2F, 0x6F, 0xD6),
        Navy,
        ArgbColor.FromRgb(0x7A, 0x5C, 0xC2),
        Ink,
        ArgbColor.White,
    ];
}
