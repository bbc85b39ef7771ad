/*
 * Rectangle given by origin and size; IsValid holds only when width and height are both above
 * zero.
 */
namespace Capture.Workflow;

public sealed record RegionRect(int X, int Y, int Width, int Height)
{
    public bool IsValid => Width > 0 && Height > 0;
}
