namespace Capture.App.Core;

/// <summary>撮影元のウィンドウ（設定で記録するときだけライブラリに残す）。</summary>
internal sealed record SourceWindow(string ProcessName, string Title);
