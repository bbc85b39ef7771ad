/*
 * Ends a recording either by finishing or by cancelling. Both paths check and set _finishing, stop
 * the hook and drain the save chain before touching step rows, because SaveAfterAsync sets those
 * rows. FinishAsync titles each saved step, draws its marker and opens the guide dialog.
 * CancelAsync asks whether to keep the images or move them to the trash. _busy is cleared only
 * after draining, so Start cannot begin a new session while saves are still running.
 */
using System.Windows.Forms;
using Capture.App.UI;
using Capture.Data;
using Capture.Workflow;

namespace Capture.App.Core;

internal sealed partial class StepRecorder
{
    /// <summary>記録を終え、保存を待ってから各手順に説明と目印を付けて、手順書の画面を開く。</summary>
    public async Task FinishAsync(bool fromTray = false)
    {
        // Called only on the UI thread, so a plain bool is enough to stop a second run.
        if (_finishing) return;
        _finishing = true;
        StopHook();
        _app.RefreshTrayMenu();
        _panel.Status = "仕上げています…（目印を付けて、手順書の画面を開きます）";
        _panel.Recording = false;
        // Step rows exist only after their saves complete, so everything below waits for the
        // drain.
        await DrainSavesAsync();
        // トレイから完了したときは、最後の手順がトレイへのクリックなので外してゴミ箱へ移す
        if (fromTray && _steps.Count > 0)
        {
            var last = _steps[^1];
            // Removed only if the last step is a right-click on a tray window that was saved,
            // since the row is needed to trash it.
            if (last is not null && last.Action == StepAction.RightClick && IsTrayWindow(last.RootClass) && last.Row is { } trayRow)
            {
                _steps.RemoveAt(_steps.Count - 1);
                _app.Services.Library.Write(db => db.MoveToTrash([trayRow.Cid], DateTimeOffset.Now), true);
            }
        }
        try
        {
            // Waits at most 1.5 s for element lookups. Failures are swallowed, so a step without
            // an element is still described.
            await Task.WhenAny(Task.WhenAll(_steps.Select(s => s.ElementReady)), Task.Delay(1500));
        }
        catch (Exception)
        {
        }
        AppLog.Perf("steps-hook", _slowestHookMs, $"steps={_steps.Count} saved={_saved} failed={_failed} slowest_hook_ms={_slowestHookMs:F0}");
        var services = _app.Services;
        var rows = new List<CaptureRow>();
        int n = 0;
        // Only saved steps are numbered, so markers stay consecutive. Example: if step 2 of 3
        // failed to save, the others get 1 and 2.
        int total = _steps.Count(s => s.Row is not null);
        foreach (var step in _steps.Where(s => s.Row is not null))
        {
            n++;
            _panel.Status = $"目印を付けています… {n} / {total}";
            var row = step.Row!;
            var description = StepDescriber.Describe(step.Action, step.Element, AppDisplayName(step.AppName));
            // The title is written before the marker, so a marker failure still leaves the
            // description in place.
            services.Library.Write(db => db.SetTitle(row.Cid, description, DateTimeOffset.Now), true);
            try
            {
                await AddMarkerAsync(services, row, step, n);
            }
            catch (Exception e)
            {
                AppLog.Warn("steps", "目印を付けられませんでした: " + e.GetType().Name + " " + e.Message);
            }
            // Re-read to pick up the marker edit. Falls back to the original row if the read gives
            // nothing.
            rows.Add(services.Library.Read<CaptureRow>(db => db.Get(row.Cid), row) ?? row);
        }
        AppLog.Info("steps", $"記録を完了 steps={rows.Count}");
        _panel.Close();
        _panel.Dispose();
        if (ReferenceEquals(_busy, this)) _busy = null;
        if (rows.Count == 0)
        {
            _app.Notify("手順の記録を終えました", "記録した手順はありません。", false);
            return;
        }
        if (_failed > 0)
            _app.Notify("一部の手順を保存できませんでした", $"{_failed} 件の画像を保存できませんでした（詳しくはログ）。", true);
        // GroupBy keeps first-appearance order and OrderByDescending is stable, so a tie goes to
        // the app seen first. Example: Excel 3 and Edge 3, with Excel first, gives Excel.
        var appName = _steps
            .Select(s => AppDisplayName(s.AppName))
            .Where(a => a.Length > 0)
            .GroupBy(a => a)
            .OrderByDescending(g => g.Count())
            .FirstOrDefault()?.Key;
        var title = $"{(appName is { Length: > 0 } ? appName + "の" : "")}操作手順（{DateTime.Now:yyyy年M月d日}）";
        GuideDialog.Run(_app, rows, null, title, true, true);
    }

    /// <summary>記録をやめる。撮った画像を残すか、ゴミ箱へ移すかを尋ねる。</summary>
    public async Task CancelAsync()
    {
        if (_finishing) return;
        _finishing = true;
        StopHook();
        _app.RefreshTrayMenu();
        // Unlike FinishAsync, the panel closes before the drain, since nothing more is shown in
        // it.
        _panel.Close();
        _panel.Dispose();
        await DrainSavesAsync();
        if (ReferenceEquals(_busy, this)) _busy = null;
        var rows = _steps.Where(s => s.Row is not null).Select(s => s.Row!).ToList();
        AppLog.Info("steps", $"記録を中止 steps={rows.Count}");
        if (rows.Count == 0) return;
        if (MessageBox.Show(
                $"記録を中止しました。撮った {rows.Count} 枚の画像は、ライブラリ（タグ「{_tag}」）に保存されています。\n\n［はい］そのまま残す\u3000［いいえ］Capture のゴミ箱へ移す（後で元に戻せます）",
                "手順の記録", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.No)
        {
            // Only saved rows are offered and moved to the trash. Steps whose save failed have no
            // row.
            _app.Services.Library.Write(db => db.MoveToTrash([.. rows.Select(r => r.Cid)], DateTimeOffset.Now), true);
        }
    }
}
