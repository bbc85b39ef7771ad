namespace Capture.Workflow;

/// <summary>手順書の1手順。見出し・説明と、PNG の画像（Width×Height ピクセル）。</summary>
public sealed record GuideStep(string Title, string Caption, byte[] Png, int Width, int Height);
