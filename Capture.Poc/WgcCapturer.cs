/*
 * Takes a single frame of one monitor with Windows Graphics Capture and returns its pixels and
 * timings without keeping a session open. CaptureMonitor finds the DXGI adapter that drives the
 * monitor, builds a Direct3D 11 device on it, wraps that device for WinRT, and opens a one-buffer
 * frame pool and session on the monitor's capture item. The first frame to arrive completes a task
 * that the calling thread waits on for up to three seconds. That frame's texture is read through
 * TextureReader, and everything is released before returning. The static members report which
 * optional capture features this Windows provides.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Security.Authorization.AppCapabilityAccess;
using System.Runtime.CompilerServices;
using Capture.Imaging;
using Vortice.DXGI;
using WinRT;
using Windows.Foundation;

namespace Capture.Poc;

/// <summary>
/// 採用案。1回だけフレームを受けて止める（使い捨て）。
/// これは計測用なので、ファイルには保存しない。
/// </summary>
internal sealed partial class WgcCapturer : ICapturer
{
    private static readonly Guid IID_IGraphicsCaptureItemInterop = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
    private static readonly Guid IID_IGraphicsCaptureItem = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    private static readonly Guid IID_IDirect3DDxgiInterfaceAccess = new("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");
    private static readonly Guid IID_ID3D11Texture2D = new("6F15AAF2-D208-4E89-9AB4-489535D34F9C");

    public WgcCapturer(bool borderless)
    {
        Borderless = borderless;
    }

    /// <summary>
    /// Becomes the CSV method and the capturer field of the saved metadata, so the two modes stay
    /// distinguishable.
    /// </summary>
    public string Name => Borderless ? "wgc-borderless" : "wgc";

    public bool Borderless { get; }

    /// <summary>取得し終えてから、このミリ秒だけ待ってから返す。</summary>
    public int HoldMilliseconds { get; init; }

    public static bool IsSupported => GraphicsCaptureSession.IsSupported();

    /// <summary>枠を消す属性があるかを文字列で確かめる。</summary>
    public static bool CanDisableBorder =>
        Windows.Foundation.Metadata.ApiInformation.IsPropertyPresent(
            "Windows.Graphics.Capture.GraphicsCaptureSession", "IsBorderRequired");

    /// <summary>
    /// Checked at run time by property name, so the cursor setting is only touched on Windows
    /// versions that expose it.
    /// </summary>
    public static bool CanToggleCursor =>
        Windows.Foundation.Metadata.ApiInformation.IsPropertyPresent(
            "Windows.Graphics.Capture.GraphicsCaptureSession", "IsCursorCaptureEnabled");

    /// <summary>
    /// 枠なしキャプチャーの許可を求め、その結果を返す。
    /// </summary>
    public static string RequestBorderlessAccess()
    {
        // When the method is missing, a message is returned instead. Otherwise the call blocks the
        // current thread until an answer comes, and the status name is returned.
        if (!Windows.Foundation.Metadata.ApiInformation.IsMethodPresent(
                "Windows.Graphics.Capture.GraphicsCaptureAccess", "RequestAccessAsync"))
        {
            return "RequestAccessAsync なし（この版のWindowsでは枠を消せない）";
        }
        AppCapabilityAccessStatus status = Windows.Graphics.Capture.GraphicsCaptureAccess
            .RequestAccessAsync(GraphicsCaptureAccessKind.Borderless).AsTask().GetAwaiter().GetResult();
        return status.ToString();
    }

    public Grab CaptureMonitor(MonitorInfo m)
    {
        // One stopwatch is reused: it measures setup up to StartCapture, then it is restarted and
        // measures until the pixels are read.
        var total = Stopwatch.StartNew();
        string note = "";

        // WGCのアダプタはキャプチャー対象の出力があるアダプタと合わせる必要がある。
        // モニターから DXGIアダプタが引けない経路では既定（null＝自動）に委ねる。
        IDXGIAdapter1? adapter = null;
        try
        {
            (adapter, var output) = TextureReader.FindOutput(m);
            // Only the adapter is kept and the output is released at once. If FindOutput throws
            // InvalidOperationException, adapter stays null and CreateDevice receives null.
            output.Dispose();
        }
        catch (InvalidOperationException)
        {
            note = "DXGIの出力なし：既定のアダプタで続行";
        }

        // Disposed in reverse order: WinRT device wrapper, D3D11 device, then adapter; using
        // accepts a null adapter.
        using (adapter)
        using (var device = TextureReader.CreateDevice(adapter))
        using (var d3dDevice = CreateWinRtDevice(device))
        {
            // モニター列挙のID（\\.\DISPLAY1）は GDI 名なので、HMONITOR を直接渡す。

            var item = CreateItemForMonitor(m.Handle);
            // A free-threaded pool raises FrameArrived on a worker thread, so the blocking Wait
            // below needs no message loop. One buffer is enough for a single frame, sized to the
            // monitor item.
            using var pool = Direct3D11CaptureFramePool.CreateFreeThreaded(
                d3dDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, numberOfBuffers: 1,
                item.Size);
            using var session = pool.CreateCaptureSession(item);

            // The cursor is left out of the image whenever the system allows turning it off.
            if (CanToggleCursor) session.IsCursorCaptureEnabled = false;

            if (Borderless)
            {
                if (!CanDisableBorder)
                {
                    // Without the property, capture continues with the border and the note says
                    // so.
                    note = Join(note, "IsBorderRequired なし");
                }
                else
                {
                    // 失敗は値を記録して続行する。ここで止めると「拒否でも止めない」が
                    // 満たせない。
                    try
                    {
                        session.IsBorderRequired = false;
                    }
                    catch (Exception ex)
                    {
                        note = Join(note, $"IsBorderRequired=false 失敗: {ex.GetType().Name} 0x{ex.HResult:X8}");
                    }
                }
            }

            // RunContinuationsAsynchronously keeps code awaiting the task from running inside the
            // FrameArrived handler.
            var arrived = new TaskCompletionSource<Direct3D11CaptureFrame>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            pool.FrameArrived += (p, _) =>
            {
                // A null frame is ignored; only the first non-null frame completes the task.
                var frame = p.TryGetNextFrame();
                if (frame is not null && !arrived.TrySetResult(frame))
                {
                    frame.Dispose(); // 2枚目以降は捨てる
                }
            };

            // setup covers adapter lookup, device creation and session configuration, all before
            // StartCapture.
            TimeSpan setup = total.Elapsed;
            total.Restart();

            session.StartCapture();
            // On timeout the exception leaves through the using blocks, which close the session,
            // pool and devices.
            if (!arrived.Task.Wait(TimeSpan.FromSeconds(3)))
            {
                throw new TimeoutException(
                    "WGCのフレームが3秒以内に届きませんでした（プライバシー設定・ポリシーで拒否されている可能性）。");
            }

            PixelBuffer pixels;
            // The frame and its texture are released as soon as the pixels are copied, before any
            // hold.
            using (var frame = arrived.Task.Result)
            using (var texture = GetTexture(frame.Surface))
            {
                pixels = TextureReader.Read(device, texture);
            }
            // Acquire is reported equal to firstFrame and attempts as 1 because exactly one frame
            // is taken.
            TimeSpan firstFrame = total.Elapsed;

            if (HoldMilliseconds > 0)
            {
                // The hold comes after timing, so neither value includes it, and the session stays
                // open while it lasts.
                Thread.Sleep(HoldMilliseconds);
            }
            return new Grab(pixels, setup, firstFrame, Acquire: firstFrame, 1, note);
        }
    }

    /// <summary>
    /// Joins notes with " / " and skips an empty first part, e.g. ("", "X") gives "X" and ("A",
    /// "X") gives "A / X".
    /// </summary>
    private static string Join(string a, string b) => a.Length == 0 ? b : a + " / " + b;

    /// <summary>ID3D11Device → IDirect3DDevice。C++ の CreateDirect3D11DeviceFromDXGIDevice 相当。</summary>
    private static IDirect3DDevice CreateWinRtDevice(Vortice.Direct3D11.ID3D11Device device)
    {
        using var dxgi = device.QueryInterface<IDXGIDevice>();
        // A failing HRESULT from the native call becomes an exception before the pointer is used.
        int hr = Native.CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out nint inspectable);
        Marshal.ThrowExceptionForHR(hr);
        try
        {
            return MarshalInterface<IDirect3DDevice>.FromAbi(inspectable);
        }
        finally
        {
            // The reference handed out by the native call is released in finally, whether or not
            // wrapping succeeds.
            Marshal.Release(inspectable);
        }
    }
    /// <summary>
    /// Nothing to release here: every device, pool and session lives only inside a CaptureMonitor
    /// call.
    /// </summary>
    public void Dispose() { }
}
