using System.Diagnostics;
using Capture.Workflow;
using static Capture.App.Native.Win32;

namespace Capture.App.Core;

internal sealed partial class StepRecorder
{
    /// <summary>フックのスレッドで、ボタンの押し・離しを手順にまとめる。新しい手順はここで撮り（画面が変わる前に）、
    /// 手順の一覧への追加と、ダブルクリック・ドラッグへの変更は UI スレッドへ送る。</summary>
    private unsafe void OnMouse(int message, MSLLHOOKSTRUCT* data)
    {
        if (_paused || _stopped) return;
        StepMouseButton button;
        bool down;
        switch (message)
        {
            case WM_LBUTTONDOWN: button = StepMouseButton.Left; down = true; break;
            case WM_LBUTTONUP: button = StepMouseButton.Left; down = false; break;
            case WM_RBUTTONDOWN: button = StepMouseButton.Right; down = true; break;
            case WM_RBUTTONUP: button = StepMouseButton.Right; down = false; break;
            default: return;
        }
        var started = _clock.Elapsed;
        var at = new PointI(data->pt.X, data->pt.Y);
        nint root = 0;
        if (down)
        {
            root = GetAncestor(WindowFromPoint(data->pt), GA_ROOT);
            GetWindowThreadProcessId(root, out uint pid);
            // 自分の窓（記録の板など）への押しは、その離しと一緒に捨てる。
            _ignoreNextUp = pid == _pid;
            if (_ignoreNextUp) return;
        }
        else if (_ignoreNextUp)
        {
            _ignoreNextUp = false;
            return;
        }

        SequenceResult result;
        lock (_seq) result = _seq.OnEvent(new StepMouseEvent(_clock.ElapsedMilliseconds, at.X, at.Y, button, down));
        switch (result.Change)
        {
            case SequenceChange.NewStep when result.StepIndex < MaxSteps:
                var step = Shoot(result.StepIndex, at, root, button == StepMouseButton.Right ? StepAction.RightClick : StepAction.Click);
                if (step is not null) _ui.Post(_ => AddStep(step), null);
                break;
            case SequenceChange.BecameDoubleClick:
                _ui.Post(_ => SetAction(result.StepIndex, StepAction.DoubleClick, null), null);
                break;
            case SequenceChange.BecameDrag:
                _ui.Post(_ => SetAction(result.StepIndex, StepAction.Drag, new PointI(result.EndX, result.EndY)), null);
                break;
        }
        _slowestHookMs = Math.Max(_slowestHookMs, (_clock.Elapsed - started).TotalMilliseconds);
    }

    /// <summary>クリックした窓（その窓があるモニタの中）を撮る。窓が分からなければモニタ全体。撮れなければ null。</summary>
    private RecordedStep? Shoot(int index, PointI click, nint rootWindow, StepAction action)
    {
        try
        {
            var monitor = RegionMath.MonitorAt(click, ScreenCapture.Monitors());
            Rect32? window = rootWindow != 0 && GetWindowRect(rootWindow, out var r)
                ? new Rect32(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top)
                : null;
            var crop = StepMarkers.CropFor(monitor.Bounds, window);
            var text = new char[256];
            GetWindowThreadProcessId(rootWindow, out uint pid);
            var step = new RecordedStep
            {
                Index = index,
                Action = action,
                Click = click,
                Crop = crop,
                Scale = monitor.Scale,
                Image = ScreenCapture.Grab(crop, false),
                AppName = rootWindow == 0 ? "" : GetProcessName(pid),
                WindowTitle = rootWindow == 0 ? "" : new string(text, 0, Math.Max(0, GetWindowTextW(rootWindow, text, text.Length))),
                RootClass = rootWindow == 0 ? "" : new string(text, 0, Math.Max(0, GetClassNameW(rootWindow, text, text.Length))),
            };
            // 足した画面にはクリックした要素がない。
            if (action != StepAction.TypePhrase)
                step.ElementReady = StartElementQuery(click).ContinueWith(t => step.Element = t.Result, TaskScheduler.Default);
            return step;
        }
        catch (Exception e)
        {
            AppLog.Warn("steps", "手順の画面を撮れませんでした: " + e.GetType().Name);
            return null;
        }
    }

    /// <summary>プロセス名（拡張子なし）。分からなければ ""。</summary>
    private static string GetProcessName(uint processId)
    {
        if (processId == 0) return "";
        try
        {
            using var p = Process.GetProcessById((int)processId);
            return p.ProcessName;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return "";
        }
    }
}
