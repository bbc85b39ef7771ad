/*
 * Draws a numbered red marker onto a step's saved image and stores it as a new edit version. It
 * places an optional drag arrow, then a box around the element or an ellipse at the click, then a
 * number badge, all in crop-relative coordinates.
 */
using Capture.Data;
using Capture.Editing;
using Capture.Workflow;

namespace Capture.App.Core;

internal sealed partial class StepRecorder
{
    /// <summary>目印をクリックの画像に描き足して、編集の版（EditVersions）として保存する。</summary>
    private static async Task AddMarkerAsync(AppServices services, CaptureRow row, RecordedStep s, int number)
    {
        // Manually added screens have no click to mark.
        if (s.Action == StepAction.TypePhrase) return;
        var loaded = await Task.Run(() => EditVersions.LoadForNewEdit(services, row));
        if (loaded is not (var buffer, var document)) return;
        var place = StepMarkers.Place(s.Crop, s.Click, s.Element?.Bounds, s.Scale);
        var stroke = Palette.Red;
        // Scale is floored at 1, e.g. Scale 2 gives width 6 and Scale 0.8 gives 3.
        double outline = Math.Round(3 * Math.Max(1, s.Scale));
        var items = new List<AnnotationItem>();
        if (s.Action == StepAction.Drag && s.DragEnd is { } end && s.Crop.Contains(end))   // 端点が切り出した範囲の外なら矢印は書かない
            items.Add(new LineItem
            {
                X1 = s.Click.X - s.Crop.X, Y1 = s.Click.Y - s.Crop.Y,
                X2 = end.X - s.Crop.X, Y2 = end.Y - s.Crop.Y,
                Head = LineHead.End,
                Stroke = stroke,
                Width = Math.Round(4 * Math.Max(1, s.Scale)),   // 枠線より少し太く — 方向を読み取りやすくする
            });
        var rect = new RectD(place.BoxX, place.BoxY, place.BoxW, place.BoxH);
        items.Add(place.HasElementBox
            ? new RectItem { Rect = rect, Stroke = stroke, Width = outline, CornerRadius = Math.Round(4 * s.Scale) }
            : new EllipseItem { Rect = rect, Stroke = stroke, Width = outline });
        items.Add(new StepItem { X = place.BadgeX, Y = place.BadgeY, Number = number, Size = place.BadgeSize, Fill = stroke });
        // Replaces the loaded document's items with the marker items.
        var outcome = await EditVersions.SaveAsync(services, row, buffer, document with
        {
            Items = [.. items],
        }, "手順の目印");
        if (!outcome.Ok) AppLog.Warn("steps", $"目印の保存に失敗: {outcome.Failure}");
    }
}
