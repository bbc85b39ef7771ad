/*
 * Exposes Win32 calls: ShortPath asks GetShortPathNameW for a path's 8.3 form, and GetGuiResources
 * is passed straight through.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Capture.App.Native;

/// <summary>
/// Win32 の呼び出し。ここにはログ（AppLog）が使うものを置き、各分野のものは Win32.&lt;分野&gt;.cs に置く。
/// Windows 以外では stubs/win32 の代わりの関数が答える。
/// </summary>
internal static unsafe partial class Win32
{
    /// <summary>8.3 形式の短い名。取れなければ null。</summary>
    public static string? ShortPath(string longPath)
    {
        var buffer = new StringBuilder(1024);
        uint n = GetShortPathNameW(longPath, buffer, (uint)buffer.Capacity);
        // Zero means the call failed. A value at or above the capacity is the size the name would
        // need, so a name longer than the buffer also gives null.
        return n == 0 || n >= buffer.Capacity ? null : buffer.ToString();
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern uint GetShortPathNameW(string longPath, StringBuilder shortPath, uint bufferLength);

    /// <summary>GDI（flags 0）・USER（flags 1）のハンドル数。hProcess -1 は自分のプロセス。</summary>
    [DllImport("user32.dll")]
    public static extern uint GetGuiResources(nint hProcess, uint uiFlags);
}
