/*
 * Reads the screen through GDI+ and Win32 in virtual-screen pixel coordinates. It grabs rectangles
 * with an optional cursor, freezes the whole virtual screen, lists monitors with their DPI scale,
 * and lists visible top-level windows clipped to an area. The window and foreground queries fill
 * in titles and process names through shared helpers that return empty strings on failure.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using Capture.App.Native;
using Capture.Imaging;
using Capture.Workflow;

namespace Capture.App.Core;

/// <summary>
/// 画面の取得（GDI）。座標はすべて仮想画面の物理ピクセル。画素はプリマルチ済み BGRA の PixelBuffer で返す。
/// </summary>
internal static class ScreenCapture
{
    public static Rect32 VirtualScreen() => ToRect(SystemInformation.VirtualScreen);

    /// <summary>いまの画面から矩形を撮る（定型範囲・前回の範囲・手順の記録）。</summary>
    public static PixelBuffer Grab(Rect32 rect, bool includeCursor)
    {
        // The bitmap is sized to the rectangle, and CopyFromScreen maps the rectangle's top-left
        // corner to (0,0).
        using var bmp = new Bitmap(rect.Width, rect.Height, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.CopyFromScreen(rect.X, rect.Y, 0, 0, bmp.Size, CopyPixelOperation.SourceCopy);
            if (includeCursor)
            {
                // 矢印カーソルを、その先端が指している位置に描く。
                var c = Cursors.Default;
                var at = Cursor.Position;
                // Cursor position and hotspot are in screen terms, so subtracting the hotspot and
                // the rectangle's origin places the tip. Example: cursor at (500,300), hotspot
                // (1,1) and rect at (400,200) draw at (99,99).
                c.Draw(g, new Rectangle(at.X - c.HotSpot.X - rect.X, at.Y - c.HotSpot.Y - rect.Y,
                    SystemInformation.CursorSize.Width, SystemInformation.CursorSize.Height));
            }
        }
        return ImageConvert.FromBitmap(bmp);
    }

    /// <summary>すべてのモニタをまとめて凍らせる。オーバーレイ・切り出し・OCR はこの絵を読む。</summary>
    public static FrozenScreen GrabVirtualScreen(bool includeCursor)
    {
        // The origin is negative when a monitor sits left of or above the primary one, and
        // FrozenScreen keeps it for cropping.
        var bounds = VirtualScreen();
        return new FrozenScreen(Grab(bounds, includeCursor), bounds);
    }

    /// <summary>
    /// Indices follow Screen.AllScreens order.
    /// </summary>
    public static IReadOnlyList<MonitorCandidate> Monitors() =>
        Screen.AllScreens.Select((s, i) => new MonitorCandidate(i, ToRect(s.Bounds), s.Primary, ScaleOf(s.Bounds))).ToList();

    private static double ScaleOf(Rectangle b)
    {
        // Packs a POINT by value, with X in the low 32 bits and Y in the high 32. For example,
        // center (960,540) gives 540<<32 | 960, and the uint cast stops a negative X from filling
        // the high bits.
        var center = (long)(b.Y + b.Height / 2) << 32 | (uint)(b.X + b.Width / 2);
        var monitor = Win32.MonitorFromPoint(center, Win32.MONITOR_DEFAULTTONEAREST);
        // A zero return (S_OK) gives dpi/96, so 144 becomes 1.5; any failure gives 1.0.
        return Win32.GetDpiForMonitor(monitor, Win32.MDT_EFFECTIVE_DPI, out var dpi, out _) == 0 ? dpi / 96.0 : 1.0;
    }

    public static PointI CursorPosition()
    {
        var p = Cursor.Position;
        return new PointI(p.X, p.Y);
    }

    /// <summary>見えているトップレベルウィンドウ（前面から順）。<paramref name="within"/> に切った位置で返す。</summary>
    public static IReadOnlyList<WindowCandidate> Windows(Rect32 within)
    {
        var list = new List<WindowCandidate>();
        // Returning true keeps the enumeration going, so each filter below simply skips that
        // window.
        Win32.EnumWindows((hwnd, _) =>
        {
            if (!Win32.IsWindowVisible(hwnd)) return true;
            // 仮想デスクトップの別の面にある窓や、中断中のストアアプリは見えていない。
            if (Win32.DwmGetWindowAttribute(hwnd, Win32.DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0)
                return true;
            // デスクトップ（壁紙とアイコンの窓）は、窓ではなく画面として選ばせる。
            var cls = new char[16];
            // A 16-character buffer holds both names; longer class names come back cut short and
            // cannot match them.
            if (new string(cls, 0, Win32.GetClassNameW(hwnd, cls, cls.Length)) is "Progman" or "WorkerW") return true;
            var title = TitleOf(hwnd);
            // Whether a window is excluded depends on its extended style and its title length, as
            // decided in WindowFilter.
            if (WindowFilter.IsExcluded(Win32.GetWindowLongW(hwnd, Win32.GWL_EXSTYLE), title.Length)) return true;
            // 影を除いた見た目の枠。取れなければ窓の矩形。
            if (Win32.DwmGetWindowAttribute(hwnd, Win32.DWMWA_EXTENDED_FRAME_BOUNDS, out Win32.RECT r, 16) != 0
                && !Win32.GetWindowRect(hwnd, out r)) return true;
            // Windows partly outside within are clipped, and ones wholly outside become empty and
            // are dropped below.
            var bounds = new Rect32(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top).Intersect(within);
            Win32.GetWindowThreadProcessId(hwnd, out var pid);
            if (!bounds.IsEmpty) list.Add(new WindowCandidate(hwnd, bounds, title, ProcessName(pid)));
            return true;
        }, 0);
        return list;
    }

    /// <summary>前面のウィンドウ（撮影元として記録する）。無ければ null。</summary>
    public static SourceWindow? Foreground()
    {
        var hwnd = Win32.GetForegroundWindow();
        // A zero handle gives null rather than a window with empty fields.
        if (hwnd == 0) return null;
        Win32.GetWindowThreadProcessId(hwnd, out var pid);
        return new SourceWindow(ProcessName(pid), TitleOf(hwnd));
    }

    private static string TitleOf(nint hwnd)
    {
        var buf = new char[512];
        // Titles longer than the 512-character buffer are cut, and a failed read gives an empty
        // title.
        return new string(buf, 0, Math.Max(0, Win32.GetWindowTextW(hwnd, buf, buf.Length)));
    }

    private static string ProcessName(uint pid)
    {
        // pid 0 gives an empty name without any process lookup.
        if (pid == 0) return "";
        try
        {
            // A process that has exited or cannot be opened yields an empty name instead of an
            // exception.
            using var p = Process.GetProcessById((int)pid);
            return p.ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return "";
        }
    }

    private static Rect32 ToRect(Rectangle r) => new(r.X, r.Y, r.Width, r.Height);
}
