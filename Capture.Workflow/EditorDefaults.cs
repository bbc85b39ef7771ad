/*
 * Immutable record of starting editor values for color, stroke width, font size and pixelation
 * block size.
 */
namespace Capture.Workflow;

public sealed record EditorDefaults
{
    public string Color { get; init; } = "#D93A3AFF";
    public double StrokeWidth { get; init; } = 4;
    public double FontSize { get; init; } = 24;
    public int PixelateBlock { get; init; } = 12;
}
