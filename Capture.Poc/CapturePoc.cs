/*
 * Captures one monitor's pixels into a PixelBuffer in two ways behind ICapturer. The GDI way uses
 * BitBlt into a top-down 32-bit DIB section. The DXGI desktop duplication way acquires a GPU frame
 * and copies it to CPU memory through a staging texture. Each capturer returns a Grab with the
 * image, stopwatch timings for setup, first frame and total acquisition, the attempt count and a
 * note. MonitorInfo describes the target, and Monitors picks the monitor under the cursor or falls
 * back to the primary. Both capturers create and release every native resource within one call, so
 * their Dispose methods have nothing to free.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Capture.Data;
using Capture.Imaging;
using Capture.Storage;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Capture.Poc;

/// <summary>一回の取得。Attemptsは試行回数、Setupは準備にかかった時間。</summary>
internal sealed record Grab(
    PixelBuffer Image,
    TimeSpan Setup,
    TimeSpan FirstFrame,
    TimeSpan Acquire,
    int Attempts,
    string Note);

internal sealed class GdiCapturer : ICapturer
{
    public string Name => "gdi";

    public Grab CaptureMonitor(MonitorInfo m)
    {
        var sw = Stopwatch.StartNew();
        int w = m.Bounds.Width;
        int h = m.Bounds.Height;
        nint screenDc = Native.GetDC(0);
        nint memDc = Native.CreateCompatibleDC(screenDc);
        // A negative height makes the DIB top-down, so the first row of bits is the monitor's top
        // row. At 32 bits per pixel the rows have no padding, which lets the image come out in one
        // block copy with no row flipping.
        var info = new Native.BITMAPINFOHEADER
        {
            biSize = (uint)Marshal.SizeOf<Native.BITMAPINFOHEADER>(),
            biWidth = w,
            biHeight = -h,
            biPlanes = 1,
            biBitCount = 32,
            biCompression = Native.BI_RGB,
        };
        nint bmp = Native.CreateDIBSection(memDc, ref info, Native.DIB_RGB_COLORS, out nint bits, 0, 0);
        try
        {
            if (bmp == 0)
            {
                throw new InvalidOperationException("CreateDIBSection に失敗しました。");
            }
            nint prev = Native.SelectObject(memDc, bmp);
            TimeSpan setup = sw.Elapsed;

            sw.Restart();
            // Source coordinates are the monitor's virtual-screen origin, so a monitor left of the
            // primary is read from a negative x.
            if (!Native.BitBlt(memDc, 0, 0, w, h, screenDc, m.Bounds.Left, m.Bounds.Top, 0x40CC0020u))  // SRCCOPY | CAPTUREBLT
            {
                // The DIB is deselected here too, or DeleteObject below fails and the bitmap leaks.
                Native.SelectObject(memDc, prev);
                throw new InvalidOperationException("BitBlt に失敗しました（セキュアデスクトップ中など）。");
            }
            // Queued GDI drawing must reach the DIB memory before the bits are read.
            Native.GdiFlush();
            var buf = PixelBuffer.Create(w, h);
            Marshal.Copy(bits, buf.Pixels, 0, buf.Pixels.Length);
            Native.SelectObject(memDc, prev);
            TimeSpan acquire = sw.Elapsed;

            // GDI has no separate first-frame moment, so FirstFrame and Acquire carry the same
            // value.
            return new Grab(buf, setup, acquire, acquire, 1, "");
        }
        finally
        {
            // bmp is zero when CreateDIBSection failed, and then only the DCs are released.
            if (bmp != 0)
            {
                Native.DeleteObject(bmp);
            }
            Native.DeleteDC(memDc);
            Native.ReleaseDC(0, screenDc);
        }
    }

    public void Dispose()
    {
    }
}

/// <summary>DXGI DesktopDuplication。GPUのテクスチャを、ステージング経由でCPUに降ろす。</summary>
internal static class TextureReader
{
    /// <summary>テクスチャをCPU側のPixelBufferに読み出す。HDRのFP16は対象外。</summary>
    public static PixelBuffer Read(ID3D11Device device, ID3D11Texture2D texture)
    {
        var desc = texture.Description;
        // Only 8-bit BGRA is accepted, which is what lets each row be copied as w * 4 bytes.
        if (desc.Format != Format.B8G8R8A8_UNorm)
        {
            throw new NotSupportedException($"未対応の画素形式です: {desc.Format}（HDRのFP16はPoCの対象外）");
        }

        // The duplicated texture cannot be mapped by the CPU, so a copy is made with Staging
        // usage, CPU read access, one mip level and one sample. Its size and format come from
        // desc, which is why CopyResource accepts the pair.
        var stagingDesc = desc;
        stagingDesc.Usage = ResourceUsage.Staging;
        stagingDesc.BindFlags = BindFlags.None;
        stagingDesc.CPUAccessFlags = CpuAccessFlags.Read;
        stagingDesc.MiscFlags = ResourceOptionFlags.None;
        stagingDesc.MipLevels = 1;
        stagingDesc.ArraySize = 1;
        stagingDesc.SampleDescription = new SampleDescription(1, 0);

        ID3D11Texture2D staging = device.CreateTexture2D(stagingDesc);
        try
        {
            ID3D11DeviceContext context = device.ImmediateContext;
            context.CopyResource(staging, texture);
            MappedSubresource map = context.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
            try
            {
                int w = (int)desc.Width;
                int h = (int)desc.Height;
                var buf = PixelBuffer.Create(w, h);
                for (int y = 0; y < h; y++)
                {
                    // RowPitch can exceed w * 4 because of GPU row alignment, so rows are copied
                    // one at a time. Only the first w * 4 bytes of each mapped row are taken:
                    // width 1920 gives 7680 bytes per row, whatever the pitch.
                    Marshal.Copy(map.DataPointer + (y * (int)map.RowPitch), buf.Pixels, y * buf.Stride, w * 4);
                }
                return buf;
            }
            finally
            {
                context.Unmap(staging, 0);
            }
        }
        finally
        {
            staging.Dispose();
        }
    }

    /// <summary>HMONITORから対応するDXGIアダプタと出力を探す。</summary>
    public static (IDXGIAdapter1 Adapter, IDXGIOutput Output) FindOutput(MonitorInfo m)
    {
        using IDXGIFactory1 factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        // Adapters and outputs are enumerated until the call fails. The matching pair is returned
        // undisposed and the caller owns it, while every other adapter and output is disposed as
        // the loop passes it.
        for (uint a = 0; factory.EnumAdapters1(a, out IDXGIAdapter1 adapter).Success; a++)
        {
            for (uint o = 0; adapter.EnumOutputs(o, out IDXGIOutput output).Success; o++)
            {
                if (output.Description.Monitor == m.Handle)
                {
                    return (adapter, output);
                }
                output.Dispose();
            }
            adapter.Dispose();
        }
        throw new InvalidOperationException($"モニタ {m.DeviceName} を出力に持つアダプタが見つかりません。");
    }

    public static ID3D11Device CreateDevice(IDXGIAdapter1? adapter)
    {
        // With an explicit adapter, D3D11 requires DriverType.Unknown, so Hardware is used only
        // when no adapter is given.
        Result r = D3D11.D3D11CreateDevice(
            adapter,
            adapter is null ? DriverType.Hardware : DriverType.Unknown,
            DeviceCreationFlags.BgraSupport,
            new[] { FeatureLevel.Level_11_0 },
            out ID3D11Device? device);
        if (r.Failure || device is null)
        {
            throw new InvalidOperationException($"D3D11デバイスを作れません: {r}");
        }
        return device;
    }
}

internal sealed class DdaCapturer : ICapturer
{
    public string Name => "dda";

    public Grab CaptureMonitor(MonitorInfo m)
    {
        var sw = Stopwatch.StartNew();
        (IDXGIAdapter1 adapter, IDXGIOutput output) = TextureReader.FindOutput(m);
        using (adapter)
        using (output)
        using (ID3D11Device device = TextureReader.CreateDevice(adapter))
        using (var output1 = output.QueryInterface<IDXGIOutput1>())
        using (IDXGIOutputDuplication dup = output1.DuplicateOutput(device))
        {
            // Setup covers finding the output, creating the device and starting duplication.
            TimeSpan setup = sw.Elapsed;
            sw.Restart();

            PixelBuffer? stale = null;
            TimeSpan? firstTex = null;
            int tried = 0;
            // There are at most five waits of 200 ms, about one second in total. A timeout just
            // moves on to the next attempt.
            for (int i = 1; i <= 5; i++)
            {
                tried = i;
                Result r = dup.AcquireNextFrame(200, out OutduplFrameInfo info, out IDXGIResource resource);
                if (r.Code == Vortice.DXGI.ResultCode.WaitTimeout.Code)
                {
                    continue;
                }
                if (r.Failure)
                {
                    throw new InvalidOperationException($"AcquireNextFrame に失敗しました: {r}");
                }
                try
                {
                    using var tex = resource.QueryInterface<ID3D11Texture2D>();
                    PixelBuffer buf = TextureReader.Read(device, tex);
                    // FirstFrame keeps the time of the first texture read across attempts.
                    TimeSpan t = firstTex ?? sw.Elapsed;
                    firstTex ??= t;
                    // A LastPresentTime of zero means the frame carries no new desktop
                    // presentation. The first such image is held as a fallback while the loop
                    // waits for a frame that has one.
                    if (info.LastPresentTime != 0)
                    {
                        return new Grab(buf, setup, t, sw.Elapsed, i, "");
                    }
                    stale ??= buf;
                }
                finally
                {
                    // Each acquired frame must be released before the next AcquireNextFrame can
                    // succeed, so this runs even when reading throws.
                    resource?.Dispose();
                    dup.ReleaseFrame();
                }
            }
            // firstTex is always set whenever stale is, because both are assigned after a
            // successful read.
            if (stale is not null)
            {
                return new Grab(stale, setup, firstTex!.Value, sw.Elapsed, tried, "LastPresentTime=0 のフレームを使用（新しいフレームを待った時間は取得に含む）");
            }
            throw new TimeoutException("DDAで画面が取得できませんでした（画面に変化がないと届かないことがある）。");
        }
    }

    public void Dispose()
    {
    }
}

internal sealed record MonitorInfo(int Index, nint Handle, string DeviceName, Native.RECT Bounds, bool IsPrimary, uint Dpi)
{
    /// <summary>
    /// Dpi * 100 / 96 gives the scaling percent; for example, 144 dpi gives 150%.
    /// </summary>
    public override string ToString() =>
        $"#{Index} {DeviceName} {Bounds.Width}x{Bounds.Height} @({Bounds.Left},{Bounds.Top}) {Dpi}dpi（{Dpi * 100 / 96}%）{(IsPrimary ? " 主" : "")}";
}

internal static partial class Monitors
{
    /// <summary>
    /// Each monitor handle is added to the List&lt;nint&gt; reached through the GCHandle passed as
    /// data, and returning TRUE lets enumeration go on.
    /// </summary>
    [UnmanagedCallersOnly]
    private static unsafe int Callback(nint monitor, nint hdc, Native.RECT* rect, nint data)
    {
        var list = (List<nint>)GCHandle.FromIntPtr(data).Target!;
        list.Add(monitor);
        return Native.TRUE;
    }

    public static MonitorInfo UnderCursor()
    {
        Native.GetCursorPos(out Native.POINT p);
        nint under = Native.MonitorFromPoint(p, 2);  // MONITOR_DEFAULTTOPRIMARY
        List<MonitorInfo> all = All();
        // If the handle from MonitorFromPoint matches no listed monitor, the primary is used, and
        // First throws when the list has no primary.
        return all.FirstOrDefault(m => m.Handle == under) ?? all.First(m => m.IsPrimary);
    }
}
