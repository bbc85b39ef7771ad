/*
 * Holds one recorded click step: where the click landed, which window and app it hit, and the
 * cropped screen image. The action, drag end, element lookup, image and saved row are settable
 * because they are filled in or cleared after the step is created.
 */
using Capture.Data;
using Capture.Imaging;
using Capture.Workflow;

namespace Capture.App.Core;

/// <summary>記録した 1 手順。座標はスクリーンのピクセル、Index は 0 から（ClickSequencer の番号）。</summary>
internal sealed class RecordedStep
{
    public int Index { get; init; }
    /// <summary>ダブルクリック・ドラッグと分かったら後から変わる。</summary>
    public StepAction Action { get; set; }
    public PointI? DragEnd { get; set; }
    /// <summary>撮った範囲（クリックした窓 ∩ そのモニタ）。</summary>
    public Rect32 Crop { get; init; }
    /// <summary>
    /// Same screen-pixel space as Crop, so the click's spot inside the image is Click minus Crop's
    /// origin.
    /// </summary>
    public PointI Click { get; init; }
    /// <summary>モニタの倍率（目印の大きさ）。</summary>
    public double Scale { get; init; } = 1;
    /// <summary>保存したら捨てる。</summary>
    public PixelBuffer? Image { get; set; }
    /// <summary>プロセス名（分からなければ ""）。</summary>
    public string AppName { get; init; } = "";
    public string WindowTitle { get; init; } = "";
    /// <summary>クリックしたトップレベル窓のクラス名（タスクバーの見分けに使う）。</summary>
    public string RootClass { get; init; } = "";
    /// <summary>クリックした位置の要素（照会が答えたとき）。</summary>
    public StepElement? Element { get; set; }
    /// <summary>要素の照会が済んだら完了する。</summary>
    public Task ElementReady { get; set; } = Task.CompletedTask;
    /// <summary>保存が済んだら入る。</summary>
    public CaptureRow? Row { get; set; }
}
