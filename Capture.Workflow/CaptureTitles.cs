/*
 * Picks the text shown as a capture's title. Display falls back from the assigned title to the
 * source window title and then to a kind label, trimming whichever it uses. ForExport skips the
 * window title. Both treat null, empty or whitespace-only text as missing.
 */
using Capture.Domain;

namespace Capture.Workflow;

/// <summary>PURE. 一覧・エディタ・書き出しで見せるキャプチャの題。</summary>
public static class CaptureTitles
{
    /// <summary>一覧とエディタの題。付けた題、なければ撮影元のウィンドウ名、なければ種類。</summary>
    public static string Display(string? title, string? sourceTitle, CaptureKind kind) =>
        !string.IsNullOrWhiteSpace(title) ? title!.Trim()
        : !string.IsNullOrWhiteSpace(sourceTitle) ? sourceTitle!.Trim()
        : KindLabel(kind);

    /// <summary>書き出し・手順書の題。ウィンドウ名は使わない（個人情報が入ることがあるため）。</summary>
    public static string ForExport(string? title, CaptureKind kind) =>
        !string.IsNullOrWhiteSpace(title) ? title!.Trim() : KindLabel(kind);

    /// <summary>
    /// Any kind not listed falls to the generic label.
    /// </summary>
    public static string KindLabel(CaptureKind kind) => kind switch
    {
        CaptureKind.Region => "範囲",
        CaptureKind.Full => "全画面",
        CaptureKind.Window => "ウィンドウ",
        CaptureKind.Scroll => "スクロール",
        CaptureKind.Recording => "録画",
        CaptureKind.Frame => "録画のコマ",
        CaptureKind.Import => "取り込み",
        CaptureKind.Derived => "切り出し",
        _ => "キャプチャ",
    };
}
