/*
 * Maps each output line to a LogKind for colouring; the checks run in a fixed order, so stderr
 * always wins and a line holding both 失敗 and 完了 counts as Failure.
 */
namespace Capture.Launcher.Core;

/// <summary>
/// 出力の色付け分類: stderrは失敗。stdoutは区切り線=──、失敗相当=失敗/退避/エラー/[NG]、
/// 完了相当=完了/[OK]。それ以外は通常。
/// </summary>
public static class LogClassifier
{
    public static LogKind Classify(string line, bool isStdErr)
    {
        if (isStdErr) return LogKind.Failure;
        if (line.StartsWith("──", StringComparison.Ordinal)) return LogKind.Separator;
        if (line.Contains("失敗") || line.Contains("退避保存:") || line.Contains("エラー") || line.Contains("[NG]")) return LogKind.Failure;
        if (line.Contains("完了") || line.Contains("[OK]")) return LogKind.Success;
        return LogKind.Normal;
    }
}
