/*
 * Keeps a virtual-screen snapshot together with its screen origin, and copies sub-rectangles out
 * of it by turning screen coordinates into buffer offsets.
 */
using Capture.Imaging;
using Capture.Workflow;

namespace Capture.App.Core;

/// <summary>オーバーレイを開く前に撮った画面全体。選択・切り出し・OCR はすべてこの絵を読む。</summary>
internal sealed class FrozenScreen(PixelBuffer image, Rect32 bounds)
{
    public PixelBuffer Image { get; } = image;

    /// <summary>仮想画面での位置と大きさ。</summary>
    public Rect32 Bounds { get; } = bounds;

    /// <summary>画面座標の矩形を切り出した複製（はみ出した分は切る）。</summary>
    public PixelBuffer Crop(Rect32 rect)
    {
        rect = rect.Intersect(Bounds);
        var px = PixelBuffer.Create(rect.Width, rect.Height);
        // Bounds can start at negative coordinates. For example, Bounds.X -1920 and rect.X -1800
        // give column 120, which is byte offset 480 in each row.
        for (var y = 0; y < rect.Height; y++)
            Buffer.BlockCopy(Image.Pixels, (rect.Y - Bounds.Y + y) * Image.Stride + (rect.X - Bounds.X) * 4,
                px.Pixels, y * px.Stride, rect.Width * 4);
        return px;
    }
}
