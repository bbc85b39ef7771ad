/*
 * Records a click-by-click guide: a global low-level mouse hook runs on its own thread, and each
 * recorded step captures the screen and queues the image for saving to the library. The static
 * HookProc runs on the hook thread and forwards events to the static _active recorder, while the
 * panel buttons run on the UI thread. The two threads share _active, _busy, the _lastHookTick
 * heartbeat and the pause and stop flags. Start installs the hook before showing the panel, and
 * StopHook posts WM_QUIT to end the hook thread's message loop. AddStep chains each save behind
 * the previous one, and reaching MaxSteps starts FinishAsync.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Capture.App.Native;
using Capture.App.UI;
using Capture.Domain;
using Capture.Workflow;
using static Capture.App.Native.Win32;
using Cursor = System.Windows.Forms.Cursor;

namespace Capture.App.Core;

/// <summary>手順の記録。全体マウスフック（WH_MOUSE_LL）でクリックを拾い、クリックのたびに画面を撮る。
/// 撮った画像は StoreCaptureAsync でライブラリに保存する。</summary>
internal sealed partial class StepRecorder
{
    /// <summary>手順数の上限。達したら記録を終える。</summary>
    public const int MaxSteps = 200;

    /// <summary>
    /// Posting WM_QUIT to the hook thread makes GetMessageW return 0, so its loop ends and the
    /// thread unhooks on its way out.
    /// </summary>
    private const uint WM_QUIT = 0x0012;
    private const int WH_MOUSE_LL = 14;
    /// <summary>
    /// Makes GetAncestor return the top-level window that owns the foreground window.
    /// </summary>
    private const uint GA_ROOT = 2;
    /// <summary>
    /// System metric for the double-click rectangle width; the constructor halves it, with a floor
    /// of 2, to get the tolerance.
    /// </summary>
    private const int SM_CXDOUBLECLK = 36;

    /// <summary>
    /// HookProc forwards only to _active, and StopHook clears it. _busy stays set until FinishAsync
    /// or CancelAsync has drained the saves, so Start keeps returning this instance during that
    /// time.
    /// </summary>
    private static StepRecorder? _active;
    private static StepRecorder? _busy;
    /// <summary>
    /// Tick of the latest hook event of any kind. The hook thread writes it through Interlocked and
    /// EnsureHookAlive reads it. It is static because HookProc is static.
    /// </summary>
    private static long _lastHookTick;
    public static StepRecorder? Active => _active;
    public static StepRecorder? Busy => _busy;

    /// <summary>
    /// _saving is the tail of a chain in which each save awaits the one before, so its completion
    /// means every save queued so far has finished.
    /// </summary>
    public bool SavesDone => _saving.IsCompleted;

    /// <summary>すべて UI スレッドで使う。</summary>
    private readonly AppController _app;
    private readonly SynchronizationContext _ui;
    private readonly List<RecordedStep> _steps = new();

    /// <summary>
    /// AddScreen takes indices from this sequencer under a lock on the sequencer itself.
    /// </summary>
    private readonly ClickSequencer _seq;
    private readonly SessionPanel _panel;
    /// <summary>
    /// Stamped to the minute, so two sessions started in the same minute share a tag. It goes on
    /// every saved image as tag and steps_session metadata, and CancelAsync names it in its prompt.
    /// </summary>
    private readonly string _tag;
    /// <summary>
    /// Used to leave out windows that belong to this process, such as the recording panel.
    /// </summary>
    private readonly uint _pid = (uint)Environment.ProcessId;

    /// <summary>
    /// Starts completed, so the first chained save begins at once.
    /// </summary>
    private Task _saving = Task.CompletedTask;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private Thread? _hookThread;
    private uint _hookThreadId;
    /// <summary>
    /// volatile, so a write on one thread is seen by reads on other threads without a lock.
    /// </summary>
    private volatile bool _paused, _stopped;
    private bool _ignoreNextUp;
    /// <summary>
    /// Counted by SaveAfterAsync and reported in FinishAsync's log and failure notice.
    /// </summary>
    private int _saved, _failed;
    private double _slowestHookMs;
    /// <summary>記録の完了（保存→案内作成）を二重に走らせない。Finish は UI スレッドから呼ばれる。</summary>
    private bool _finishing;

    /// <summary>分類（保存する画像に付ける）。</summary>
    private readonly Classification _classification;

    private StepRecorder(AppController app, SynchronizationContext ui, Classification classification)
    {
        _app = app;
        _ui = ui;
        _classification = classification;
        // ダブルクリックの判定はシステムの設定（間隔と範囲）に合わせる
        _seq = new ClickSequencer((int)GetDoubleClickTime(), Math.Max(2, GetSystemMetrics(SM_CXDOUBLECLK) / 2), 8);
        // Fixed at construction, so the tag records when recording started, not when it finished.
        _tag = $"手順の記録 {DateTime.Now:yyyy-MM-dd HH:mm}";
        // The panel is placed on the working area of the monitor under the cursor when recording
        // starts.
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Order matters: TogglePause relabels button index 1, so the pause button must stay
        // second.
        _panel = new SessionPanel("手順を記録中", new Rect32(area.X, area.Y, area.Width, area.Height), new PanelButton[]
        {
            new("画面を追加", "\uE722", ButtonKind.Secondary, AddScreen,
                "今の画面を1手順として足す（キーで操作したときなど）"),
            new("一時停止", "\uE916", ButtonKind.Secondary, TogglePause,
                "記録を止める／再開する"),
            new("完了", "\uE73E", ButtonKind.Primary,
                () => _ = FinishAsync(), "記録を終えて、手順書を作る画面を開く"),
            new("中止", "\uE8BB", ButtonKind.Secondary,
                () => _ = CancelAsync(), "記録をやめる（撮った画像を残すか選べます）"),
        });
    }

    /// <summary>記録を開始できたら、そのインスタンスを返す（フックの取り付けに失敗したら通知して null）。
    /// 記録中に重ねて要求された場合は記録を始めない（記録中のインスタンスを返す）。</summary>
    public static StepRecorder? Start(AppController app, Classification classification)
    {
        // A repeated request returns the running recorder instead of starting another, including
        // while an earlier session is still finishing.
        if (_busy is not null) return _busy;
        // Falls back to a new WinForms context when the caller has none.
        var ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        var recorder = new StepRecorder(app, ui, classification);
        // Runs first-use code ahead of time, so the first real click does not pay for it inside
        // the time-limited hook callback.
        WarmUp();   // 初回に走るコードを先に走らせておく
        // On failure, the panel is disposed without being shown and the statics stay unset, so a
        // later Start can try again.
        if (!recorder.InstallHook())
        {
            recorder._panel.Dispose();
            app.Notify("手順を記録できません", "マウスの操作を受け取る準備に失敗しました（詳しくはログ）。", true);
            return null;
        }
        // Until _active is set, HookProc ignores events, even though the hook is already
        // installed.
        _active = recorder;
        _busy = recorder;
        recorder._panel.Status = "クリックするたびに画面を撮ります（キーの入力は記録しません）。終わったら［完了］";
        recorder._panel.Show();
        AppLog.Info("steps", "記録を開始");
        return recorder;
    }

    /// <summary>記録の中で初めて使うコード（画面の列挙・画像の切り出し・クリックの判定）を記録の開始時に一度だけ走らせる。
    /// 値は捨てる。失敗しても記録は止めない。</summary>
    private static void WarmUp()
    {
        try
        {
            var monitors = ScreenCapture.Monitors();
            var monitor = RegionMath.MonitorAt(ScreenCapture.CursorPosition(), monitors);
            StepMarkers.CropFor(monitor.Bounds, null);
            // A 2×2 grab at the monitor origin runs the capture path at almost no cost.
            ScreenCapture.Grab(new Rect32(monitor.Bounds.X, monitor.Bounds.Y, 2, 2), false);
            _ = GetProcessName((uint)Environment.ProcessId);
            // ダブルクリックの判定経路（固定値で構わない）
            var warm = new ClickSequencer(500, 4, 8);
            // A throwaway sequencer with fixed timings, so the recorder's own _seq gets no stray
            // state.
            warm.OnEvent(new StepMouseEvent(0, 0, 0, StepMouseButton.Left, true));
        }
        catch (Exception e)
        {
            AppLog.Warn("steps", "準備に失敗: " + e.GetType().Name);
        }
    }

    /// <summary>フックが外れていたら付け直す。
    /// フックの最後の通知から 2 秒以上たっていたら外れたとみなし、旧スレッドのメッセージループを抜けさせてから（WM_QUIT）取り付け直す。</summary>
    private void EnsureHookAlive()
    {
        // Every hook event stamps the tick, so 2000 ms of silence counts as a lost hook. Example:
        // last tick 10,000 and now 12,500 gives 2,500 ≥ 2,000, so the hook is reinstalled.
        if (_stopped || Environment.TickCount64 - Interlocked.Read(ref _lastHookTick) < 2000) return;
        AppLog.Warn("steps", "マウスのフックが外れていたので付け直しました");
        // The old thread must leave its GetMessageW loop so that it unhooks. The join waits at
        // most 500 ms and continues either way.
        if (_hookThreadId != 0) PostThreadMessageW(_hookThreadId, WM_QUIT, 0, 0);
        _hookThread?.Join(500);
        _hookThreadId = 0;
        if (InstallHook()) _app.Notify("手順の記録を続けています", "一時的にクリックを記録できていなかった可能性があります（Windows がマウスの監視を外したため、付け直しました）。直前の手順を確かめてください。", true);
        else _app.Notify("手順を記録できなくなりました", "マウスの操作を受け取れません。［完了］で、ここまでの手順を保存してください。", true);
    }

    /// <summary>フックを専用スレッドに取り付ける。3 秒で準備が終わらなければ失敗として扱い、
    /// 遅れて動き出したフックのスレッドは抜けさせる。</summary>
    private unsafe bool InstallHook()
    {
        // ok is written by the hook thread before ready.Set, then read here after the wait.
        var ready = new ManualResetEventSlim(false);
        bool ok = false;
        _hookThread = new Thread(() =>
        {
            // The id is recorded before hooking, so WM_QUIT can reach this thread as soon as it
            // exists.
            _hookThreadId = GetCurrentThreadId();
            // Low-level hook callbacks arrive only while this thread pumps messages, hence the
            // loop below.
            var hook = SetWindowsHookEx(WH_MOUSE_LL, HookCallback, 0, 0);   // dwThreadId=0 → 全体。コールバックはこのスレッドに配送される
            if (hook == 0)
            {
                int err = Marshal.GetLastWin32Error();
                AppLog.Warn("steps", $"マウスのフックを取り付けられませんでした（Win32 エラー {err}）");
                // Cleared on failure so StopHook and EnsureHookAlive do not post to a thread that
                // has already exited.
                _hookThread = null;
                _hookThreadId = 0;
                ready.Set();
                return;
            }
            ok = true;
            ready.Set();
            // Loops until WM_QUIT (0) or an error (-1), then removes the hook on the same thread
            // that set it.
            while (GetMessageW(out var msg, 0, 0, 0) > 0)
            {
                TranslateMessage(in msg);
                DispatchMessageW(in msg);
            }
            UnhookWindowsHookEx(hook);
        })
        { IsBackground = true, Name = "CaptureApp-StepsHook" };
        _hookThread.Start();
        if (!ready.Wait(3000))
        {
            // 取り付けが間に合わなかった。遅れて付いたフックを残さないよう、スレッドが動き出したら抜けさせる。
            ok = false;
            Task.Run(() =>
            {
                // Polls for up to 50 × 100 ms = 5 s for the late thread's id, then tells it to
                // quit.
                for (int i = 0; i < 50 && _hookThreadId == 0; i++) Thread.Sleep(100);
                if (_hookThreadId != 0) PostThreadMessageW(_hookThreadId, WM_QUIT, 0, 0);
            });
        }
        // Resets the heartbeat, so EnsureHookAlive does not at once treat the new hook as dead.
        if (ok) Interlocked.Exchange(ref _lastHookTick, Environment.TickCount64);
        return ok;
    }

    private void StopHook()
    {
        // Set first, so AddScreen and EnsureHookAlive stop acting; clearing _active afterwards
        // stops HookProc from forwarding events.
        _stopped = true;
        if (_hookThreadId != 0) PostThreadMessageW(_hookThreadId, WM_QUIT, 0, 0);
        _hookThread?.Join(1000);
        if (ReferenceEquals(_active, this)) _active = null;
    }

    // ---------------------------------------------------------------- hook callback (hook thread)

    /// <summary>Kept in a static field so the delegate handed to SetWindowsHookEx is never collected.</summary>
    private static readonly LowLevelMouseProc HookCallback = HookProc;

    /// <summary>
    /// Every event stamps the heartbeat. Events with a negative code are passed on without
    /// processing, as the hook contract requires.
    /// </summary>
    private static unsafe nint HookProc(int code, nint wParam, nint lParam)
    {
        // No exception may leave the hook callback into native code, so failures are logged here.
        // CallNextHookEx still runs so that other hooks get the event.
        try
        {
            Interlocked.Exchange(ref _lastHookTick, Environment.TickCount64);   // 生存の印は全イベントが打つ（ボタン以外でも）
            if (code >= 0)
            {
                // Read once into a local, so a concurrent StopHook clearing _active cannot null it
                // mid-call.
                var recorder = _active;
                if (recorder is not null) recorder.OnMouse((int)wParam, (MSLLHOOKSTRUCT*)lParam);
            }
        }
        catch (Exception e)
        {
            AppLog.Warn("steps", "クリックの処理に失敗: " + e.GetType().Name);   // 座標・見出しは出さない
        }
        return CallNextHookEx(0, code, wParam, lParam);
    }

    /// <summary>クリックした位置の要素を STA の別スレッドで照会する。1 秒で答えが無ければ null。</summary>
    private static Task<StepElement?> StartElementQuery(PointI p)
    {
        // Continuations run asynchronously, so awaiting code does not run on the query thread or
        // the timer thread.
        var tcs = new TaskCompletionSource<StepElement?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                StepElement? element = null;
                if (UiAccess.At(p.X, p.Y) is { } found)
                {
                    var (role, name, isPassword, bounds) = found;
                    element = new StepElement(role, name, isPassword,
                        bounds is { } r ? new Rect32(r.Left, r.Top, r.Width, r.Height) : null);
                }
                tcs.TrySetResult(element);
            }
            catch (Exception)
            {
                tcs.TrySetResult(null);
            }
        })
        { IsBackground = true, Name = "CaptureApp-StepsElement" };
        // The apartment must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // The first TrySetResult wins. After the 1 s timeout, a late answer from the query thread
        // is ignored.
        Task.Delay(1000).ContinueWith(_ => tcs.TrySetResult(null), TaskScheduler.Default);
        return tcs.Task;
    }

    /// <summary>
    /// Each step's save is chained behind the previous one, so images are stored in step order.
    /// FinishAsync is fired without awaiting, and its _finishing guard makes repeat calls harmless.
    /// </summary>
    private void AddStep(RecordedStep step)
    {
        _steps.Add(step);
        var previous = _saving;
        _saving = SaveAfterAsync(previous, step);
        UpdateStatus();
        if (_steps.Count >= MaxSteps)
        {
            _app.Notify("手順の記録を終えます", $"手順が {MaxSteps} に達しました。", false);
            _ = FinishAsync();
        }
    }

    private void SetAction(int index, StepAction action, PointI? end)
    {
        // Looks up by step Index, not list position. An unknown index is ignored, and DragEnd is
        // overwritten only when an end point is given.
        var step = _steps.FirstOrDefault(x => x.Index == index);
        if (step is null) return;
        step.Action = action;
        if (end.HasValue) step.DragEnd = end;
    }

    private void UpdateStatus()
    {
        _panel.Status = _paused
            ? $"一時停止中（{_steps.Count} 手順）。［再開］で続けます"
            : $"{_steps.Count} 手順\u3000・\u3000クリックするたびに撮影（キーの入力は記録しません）";
    }

    private void AddScreen()
    {
        if (_stopped) return;
        EnsureHookAlive();
        nint foreground = GetForegroundWindow();
        nint root = foreground != 0 ? GetAncestor(foreground, GA_ROOT) : 0;
        GetWindowThreadProcessId(root, out uint pid);
        // Clicking the panel's own button can leave it in the foreground, so root is cleared to
        // avoid capturing it.
        if (pid == _pid) root = 0;   // 自分のパネルは対象にしない
        int index;
        lock (_seq)
        {
            index = _seq.AddScreen();
        }
        // Indices at or past MaxSteps add no step. Shoot returning null also adds nothing.
        if (index >= MaxSteps) return;
        var cursor = ScreenCapture.CursorPosition();
        // TypePhrase marks a manually added screen, and AddMarkerAsync skips markers for it.
        var step = Shoot(index, cursor, root, StepAction.TypePhrase);
        if (step is null) return;
        AddStep(step);
    }

    private void TogglePause()
    {
        EnsureHookAlive();
        _paused = !_paused;
        _panel.Recording = !_paused;
        // Index 1 is the pause button in the constructor's button list.
        _panel.SetButton(1, _paused ? "再開" : "一時停止", _paused ? "\uE8EE" : "\uE916");
        UpdateStatus();
        AppLog.Info("steps", _paused ? "一時停止" : "再開");
    }

    public void Abort()
    {
        // Setting the flag makes later FinishAsync or CancelAsync calls return at once.
        _finishing = true;
        StopHook();
        if (!_panel.IsDisposed)
        {
            _panel.Close();
            _panel.Dispose();
        }
    }

    /// <summary>
    /// Completes on whichever comes first and does not say which. It waits only for saves queued at
    /// the time of the call.
    /// </summary>
    public Task WaitForSavesAsync(TimeSpan timeout) => Task.WhenAny(_saving, Task.Delay(timeout));

    /// <summary>
    /// Class names of the taskbar and notification-area windows, used to drop a trailing tray
    /// click.
    /// </summary>
    private static bool IsTrayWindow(string cls) =>
        cls is "Shell_TrayWnd" or "Shell_SecondaryTrayWnd" or "NotifyIconOverflowWindow" or "TopLevelWindowForOverflowXamlIsland";

    /// <summary>
    /// Case-insensitive. Empty names and the application frame host map to an empty string, so
    /// FinishAsync's title vote skips them. Unknown names pass through unchanged, e.g. "WINWORD"
    /// gives "Word" and "foo" stays "foo".
    /// </summary>
    internal static string AppDisplayName(string processName) => processName.ToLowerInvariant() switch
    {
        "" => "",
        "excel" => "Excel",
        "winword" => "Word",
        "powerpnt" => "PowerPoint",
        "outlook" or "olk" => "Outlook",
        "msedge" => "Edge",
        "chrome" => "Chrome",
        "firefox" => "Firefox",
        "explorer" => "エクスプローラー",
        "notepad" => "メモ帳",
        "mspaint" => "ペイント",
        "teams" or "ms-teams" => "Teams",
        "systemsettings" => "設定",
        "applicationframehost" => "",
        _ => processName,
    };
}
