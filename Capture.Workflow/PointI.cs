namespace Capture.Workflow;

/// <summary>点（スクリーンピクセル座標）。</summary>
public readonly record struct PointI(int X, int Y);
