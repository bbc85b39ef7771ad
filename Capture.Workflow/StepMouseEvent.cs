/*
 * One mouse button press or release, with time in milliseconds and screen position.
 */
namespace Capture.Workflow;

public readonly record struct StepMouseEvent(
    long TimeMs,
    int X,
    int Y,
    StepMouseButton Button,
    bool Down);
