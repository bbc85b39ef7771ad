/*
 * Contract for capture methods that each take one frame of a given monitor.
 */
namespace Capture.Poc;

internal interface ICapturer : IDisposable
{
    string Name { get; }

    /// <summary>1枚だけ取ってセッションを閉じる（常駐しない・計測用）。</summary>
    Grab CaptureMonitor(MonitorInfo monitor);
}
