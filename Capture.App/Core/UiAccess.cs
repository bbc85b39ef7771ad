using System.Runtime.InteropServices;
using Capture.App.Native;

namespace Capture.App.Core;

/// <summary>画面上の位置にある UI 要素を、アクセシビリティ（MSAA）に尋ねる。STA のスレッドから呼ぶ。</summary>
internal static class UiAccess
{
    private const int STATE_SYSTEM_PROTECTED = 0x20000000;

    /// <summary>役割（OLEACC の ROLE_SYSTEM_*）・名前・パスワード欄か・位置。要素が無ければ null。</summary>
    public static (int Role, string Name, bool IsPassword, Rectangle? Bounds)? At(int x, int y)
    {
        if (Win32.AccessibleObjectFromPoint(new Win32.POINT { X = x, Y = y }, out var acc, out var child) != 0 || acc is null) return null;
        try
        {
            var role = acc.get_accRole(child) is int r ? r : 0;
            var state = acc.get_accState(child) is int s ? s : 0;
            Rectangle? bounds = null;
            try
            {
                acc.accLocation(out var left, out var top, out var width, out var height, child);
                bounds = new Rectangle(left, top, width, height);
            }
            catch (COMException) { }
            return (role, acc.get_accName(child) ?? "", (state & STATE_SYSTEM_PROTECTED) != 0, bounds);
        }
        finally
        {
            Marshal.ReleaseComObject(acc);
        }
    }
}
