/*
 * Element under a click: MSAA role code, raw name, password flag, optional bounds.
 */
namespace Capture.Workflow;

public sealed record StepElement(int Role, string Name, bool IsPassword,
    Rect32? Bounds);
