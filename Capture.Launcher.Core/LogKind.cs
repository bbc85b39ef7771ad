namespace Capture.Launcher.Core;

/// <summary>出力 1 行の色付け分類。</summary>
public enum LogKind
{
    Normal,
    Separator,
    Success,
    Failure,
}
