using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace Capture.Poc;

internal sealed partial class WgcCapturer
{
    /// <summary>HMONITOR → GraphicsCaptureItem（IGraphicsCaptureItemInterop::CreateForMonitor、4番目）。</summary>
    private static unsafe GraphicsCaptureItem CreateItemForMonitor(nint hmonitor)
    {
        using var factory = ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem", IID_IGraphicsCaptureItemInterop);
        nint p = factory.ThisPtr, item;
        var iid = IID_IGraphicsCaptureItem;
        Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, nint, Guid*, nint*, int>)(*(void***)p)[4])(p, hmonitor, &iid, &item));
        try { return GraphicsCaptureItem.FromAbi(item); }
        finally { Marshal.Release(item); }
    }

    /// <summary>フレームの面 → ID3D11Texture2D（IDirect3DDxgiInterfaceAccess::GetInterface、3番目）。</summary>
    private static unsafe ID3D11Texture2D GetTexture(IDirect3DSurface surface)
    {
        nint unknown = MarshalInterface<IDirect3DSurface>.FromManaged(surface);
        try
        {
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(unknown, IID_IDirect3DDxgiInterfaceAccess, out nint access));
            try
            {
                nint texture;
                var iid = IID_ID3D11Texture2D;
                Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)(*(void***)access)[3])(access, &iid, &texture));
                return new ID3D11Texture2D(texture);
            }
            finally { Marshal.Release(access); }
        }
        finally { Marshal.Release(unknown); }
    }
}
