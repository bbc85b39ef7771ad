/*
 * Puts images, text or file lists on the Windows Forms clipboard and reports success as a bool
 * instead of throwing. Image writes carry a bitmap and a PNG stream. When ClipboardPolicy forbids
 * history or cloud sync, they also carry DWORD markers set to 0 under the matching Windows format
 * names. Every write goes through TryWrite, which turns busy-clipboard and wrong-thread errors
 * into a warning and false.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Capture.Domain;
using Capture.Imaging;
using Capture.Workflow;

namespace Capture.App.Core;

/// <summary>クリップボード履歴・クラウド同期に載せてよいか。機密の分類では両方とも切る。</summary>
internal readonly record struct ClipboardPolicy(bool History, bool CloudSync)
{
    /// <summary>
    /// Relies on enum order: any classification above Normal turns both off, whatever the settings
    /// say.
    /// </summary>
    public static ClipboardPolicy For(AppSettings settings, Classification classification)
        => classification > Classification.Normal
            ? new ClipboardPolicy(false, false)
            : new ClipboardPolicy(settings.ClipboardHistory, settings.ClipboardCloudSync);
}

internal static class ClipboardService
{
    /// <summary>
    /// 画像をクリップボードへ。PNG・DIB・BITMAP を併載する。
    /// 履歴・同期を許さないときは、DataObject に除外のマーカーも併載する。
    /// 他アプリが使用中のコンマ秒間の失敗を拾うため数回再試行する。
    /// </summary>
    public static bool SetImage(PixelBuffer px, ClipboardPolicy policy)
    {
        using var bmp = ImageConvert.ToBitmap(px);
        // The converted bitmap is disposed on return, which is why SetImage stores its own copy.
        return SetImage(bmp, policy);
    }

    public static bool SetImage(Bitmap bmp, ClipboardPolicy policy)
    {
        DataObject data;
        try
        {
            data = new DataObject();
            // 写しを渡す。呼び出し側は bmp をすぐ破棄するが、Mono は貼り付けを求められた時に読む
            data.SetImage(new Bitmap(bmp));
            var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Png);
            ms.Position = 0;
            // The stream is left open because the data object holds it until a paste reads it.
            data.SetData("PNG", false, ms);
            if (!policy.History) data.SetData("CanIncludeInClipboardHistory", false, Dword(0));
            if (!policy.CloudSync) data.SetData("CanUploadToCloudClipboard", false, Dword(0));
        }
        catch (Exception ex) when (ex is ExternalException or ArgumentException)
        {
            // コピー用データを作れなかった。例外は外へ出さない。
            AppLog.Warn("clipboard", "コピー用の画像を作れませんでした: " + ex.GetType().Name);
            return false;
        }
        // Passing true keeps the data on the clipboard after the app exits. Up to 5 retries, 60 ms
        // apart, cover brief locks by other apps.
        return TryWrite(() => Clipboard.SetDataObject(data, true, retryTimes: 5, retryDelay: 60));
    }

    /// <summary>
    /// Null or empty text returns false without touching the clipboard.
    /// </summary>
    public static bool SetText(string text)
        => !string.IsNullOrEmpty(text) && TryWrite(() => Clipboard.SetDataObject(new DataObject(DataFormats.UnicodeText, text), true, 5, 60));

    public static bool SetFiles(IEnumerable<string> paths)
    {
        var list = new System.Collections.Specialized.StringCollection();
        foreach (var p in paths) list.Add(p);
        // An empty path list returns false without touching the clipboard.
        if (list.Count == 0) return false;
        return TryWrite(() => Clipboard.SetFileDropList(list));
    }

    /// <summary>
    /// Four bytes in the machine's byte order, the DWORD form the marker formats take.
    /// </summary>
    static MemoryStream Dword(int value) => new(BitConverter.GetBytes(value));

    static bool TryWrite(Action action)
    {
        try { action(); return true; }
        catch (ExternalException ex)
        {
            AppLog.Warn("clipboard", $"クリップボードに書けませんでした（他のアプリが使用中）: 0x{ex.HResult:X8}");
            return false;
        }
        // STA でないスレッドから呼ばれたとき
        catch (ThreadStateException ex)
        {
            AppLog.Warn("clipboard", ex.Message);
            return false;
        }
    }
}
