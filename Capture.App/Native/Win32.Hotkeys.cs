using System.Runtime.InteropServices;

namespace Capture.App.Native;

internal static partial class Win32
{
    /// <summary>使用中の組なら false（GetLastError は ERROR_HOTKEY_ALREADY_REGISTERED 1409）。</summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnregisterHotKey(nint hWnd, int id);
}
