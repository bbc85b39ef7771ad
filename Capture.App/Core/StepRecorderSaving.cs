/*
 * Saves step images in order. SaveAfterAsync awaits the previous save before storing its own step,
 * and DrainSavesAsync waits until the chain tail stops changing or a time limit passes.
 */
using System.Diagnostics;
using Capture.Domain;
using Capture.Workflow;

namespace Capture.App.Core;

internal sealed partial class StepRecorder
{
    /// <summary>前の保存が終わってから、手順の画像をライブラリに保存する（保存の順番を手順の順にそろえる）。</summary>
    private async Task SaveAfterAsync(Task previous, RecordedStep step)
    {
        try
        {
            // A failed earlier save is swallowed, so it does not block the saves after it.
            await previous;
        }
        catch (Exception)
        {
        }
        var image = step.Image;
        if (image is null) return;
        try
        {
            var source = _app.Services.Settings.RecordSourceWindow && (step.AppName.Length > 0 || step.WindowTitle.Length > 0)
                ? new SourceWindow(step.AppName, step.WindowTitle)
                : null;
            // Full when the crop equals the bounds of the monitor containing the click, otherwise
            // Region.
            var kind = step.Crop == RegionMath.MonitorAt(step.Click, ScreenCapture.Monitors()).Bounds
                ? CaptureKind.Full
                : CaptureKind.Region;
            var meta = new Dictionary<string, object>
            {
                ["steps_session"] = _tag,
                ["step_index"] = step.Index,
                ["click"] = new[] { step.Click.X - step.Crop.X, step.Click.Y - step.Crop.Y },
            };
            var row = (await _app.StoreCaptureAsync(image, step.Crop, kind, "Steps", source, Stopwatch.StartNew(), TimeSpan.Zero,
                new AppController.StoreOptions(false, false, false, $"手順 {step.Index + 1}", _tag, meta, false, _classification))).Row;
            step.Row = row;
            if (row is null)
            {
                _failed++;
                return;
            }
            _saved++;
        }
        catch (Exception e)
        {
            _failed++;
            AppLog.Error("steps", "手順の画像を保存できませんでした", e);
        }
        finally
        {
            // Runs on every path, so the image is released after its save attempt whether or not
            // it succeeded.
            step.Image = null;
        }
    }

    /// <summary>保存の列が空になるまで待つ（1 回の待ちは 60 秒、全体では 2 分まで）。</summary>
    private async Task DrainSavesAsync()
    {
        var limit = Stopwatch.StartNew();
        Task current;
        do
        {
            current = _saving;
            // The two-minute limit is checked only after each wait returns.
            if (await Task.WhenAny(current, Task.Delay(60000)) != current || limit.Elapsed > TimeSpan.FromMinutes(2))
            {
                AppLog.Warn("steps", "保存の完了を待ちきれませんでした（保存先が応答しない可能性）");
                return;
            }
            // The short pause lets a step added meanwhile extend the chain, and the loop then
            // waits again for the new tail.
            await Task.Delay(50);
        }
        while (current != _saving);
    }
}
