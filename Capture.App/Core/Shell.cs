using System.ComponentModel;
using System.Diagnostics;

namespace Capture.App.Core;

/// <summary>エクスプローラーでフォルダを開く・ファイルを選んで見せる。</summary>
internal static class Shell
{
    public static void OpenFolder(string path) => Explorer($"\"{path}\"");

    public static void Reveal(string filePath) => Explorer($"/select,\"{filePath}\"");

    static void Explorer(string arguments)
    {
        try { Process.Start(new ProcessStartInfo("explorer.exe", arguments) { UseShellExecute = false })?.Dispose(); }
        catch (Win32Exception ex) { AppLog.Warn("shell", "エクスプローラーを開けませんでした: " + AppLog.Mask(ex.Message)); }
    }
}
