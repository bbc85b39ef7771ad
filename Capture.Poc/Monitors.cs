using System.Runtime.InteropServices;

namespace Capture.Poc;

internal static partial class Monitors
{
    /// <summary>全モニタ（物理画素）。番号は列挙の順（0から）で、env の一覧と --monitor が使う。</summary>
    public static unsafe List<MonitorInfo> All()
    {
        var handles = new List<nint>();
        var h = GCHandle.Alloc(handles);
        try { Native.EnumDisplayMonitors(0, 0, &Callback, GCHandle.ToIntPtr(h)); }
        finally { h.Free(); }
        var all = new List<MonitorInfo>();
        foreach (var m in handles)
        {
            var mi = new Native.MONITORINFOEXW { cbSize = (uint)sizeof(Native.MONITORINFOEXW) };
            Native.GetMonitorInfoW(m, &mi);
            Native.GetDpiForMonitor(m, 0, out uint dpi, out _);  // MDT_EFFECTIVE_DPI
            all.Add(new MonitorInfo(all.Count, m, new string(mi.szDevice), mi.rcMonitor,
                (mi.dwFlags & Native.MONITORINFOF_PRIMARY) != 0, dpi));
        }
        return all;
    }
}
