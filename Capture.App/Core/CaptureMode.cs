/*
 * Lists the eight ways a capture can be taken, each recorded by name.
 */
namespace Capture.App.Core;

/// <summary>撮り方。名前は撮影の記録（meta の "mode"）に残るので変えない。</summary>
internal enum CaptureMode
{
    Region,
    FullScreen,
    Window,
    AllScreens,
    LastRegion,
    Scroll,
    Delayed,
    TextOnly,
}
