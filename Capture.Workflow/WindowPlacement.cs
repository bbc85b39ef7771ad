/*
 * Immutable value record holding a window's position, size and whether it is maximized.
 */
namespace Capture.Workflow;

public sealed record WindowPlacement(int X, int Y, int Width, int Height, bool Maximized);
