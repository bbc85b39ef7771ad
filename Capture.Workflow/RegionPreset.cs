namespace Capture.Workflow;

/// <summary>Fixed-area capture preset.</summary>
public sealed record RegionPreset(string Name, RegionRect Rect);
