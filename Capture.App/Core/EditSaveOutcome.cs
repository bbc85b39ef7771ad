/*
 * Result of saving an edit version; Ok only when Failure is None.
 */
using Capture.Imaging;

namespace Capture.App.Core;

/// <summary>版の保存の結果。どこまで進んだかが分かる形で返す。</summary>
internal sealed record EditSaveOutcome(EditSaveFailure Failure, int Version = 0, PixelBuffer? Image = null, Exception? Error = null)
{
    public bool Ok => Failure == EditSaveFailure.None;
}
