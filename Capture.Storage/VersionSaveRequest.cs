using Capture.Domain;
using Capture.Imaging;

namespace Capture.Storage;

/// <summary>
/// 画像の新しい版を保存する要求。
/// </summary>
public sealed record VersionSaveRequest(
    RootBinding Root,
    bool IsProtected,
    string RelativeDirectory,
    CaptureFileName CurrentImage,
    int NewVersion,
    PixelBuffer Image,
    byte[] EditDocJson,
    PngOptions? Png = null);
