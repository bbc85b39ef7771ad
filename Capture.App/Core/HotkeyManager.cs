using System.Runtime.InteropServices;
using System.Windows.Forms;
using Capture.App.Native;
using Capture.Workflow;

namespace Capture.App.Core;

/// <summary>
/// ホットキー。WM_HOTKEY は登録したスレッドに届くので、見えないメッセージ窓で受ける。
/// </summary>
internal sealed class HotkeyManager : NativeWindow, IDisposable
{
    private readonly Dictionary<int, HotkeyAction> _ids = new();
    private int _nextId = 1;

    /// <summary>直近の登録の結果。</summary>
    public IReadOnlyList<HotkeyResult> Results { get; private set; } = Array.Empty<HotkeyResult>();

    /// <summary>
    /// Parent -3 is HWND_MESSAGE, which makes this a message-only window that is never shown.
    /// Mono's WinForms has no message-only windows (it throws on -3): there it is a top-level window never shown.
    /// </summary>
    public HotkeyManager() => CreateHandle(new CreateParams { Caption = "CaptureHotkeys", Parent = OperatingSystem.IsWindows() ? new IntPtr(-3) : IntPtr.Zero });

    public event Action<HotkeyAction>? Pressed;

    /// <summary>
    /// 登録し直す。allowFallback のとき、登録できなかった組は代わりの組を試す。
    /// </summary>
    public IReadOnlyList<HotkeyResult> Apply(IReadOnlyDictionary<HotkeyAction, HotkeyGesture> requested, bool allowFallback)
    {
        // Our own earlier registrations are cleared first, so they cannot make the same gestures
        // fail as already taken.
        UnregisterAll();
        Results = HotkeyPlanner.Plan(requested, (action, g) =>
        {
            // Ids keep increasing across calls and are never reused.
            var id = _nextId++;
            var ok = Win32.RegisterHotKey(Handle, id, (uint)g.Modifiers | 0x4000u /* MOD_NOREPEAT */, (uint)g.VirtualKey);
            if (ok) _ids[id] = action;
            else
            {
                var code = Marshal.GetLastPInvokeError();
                AppLog.Info("hotkey", $"{action} {g} を登録できませんでした（{code}{(code == 1409 ? "：他のアプリが使用中" : "")}）");
            }
            return ok;
        }, allowFallback);

        foreach (var r in Results)
            if (r.Outcome == HotkeyOutcome.Active)
                AppLog.Info("hotkey", $"{r.Action} = {r.Active}");
            else if (r.Outcome == HotkeyOutcome.TakenByOther)
                AppLog.Info("hotkey", $"{r.Action} = {r.Active}（{r.Requested} の代わり）");
        return Results;
    }

    /// <summary>その働きに実際に登録できた組（登録できなかったものは null）。</summary>
    public HotkeyGesture? ActiveFor(HotkeyAction action) => Results.FirstOrDefault(r => r.Action == action)?.Active;

    public void UnregisterAll()
    {
        foreach (var id in _ids.Keys) Win32.UnregisterHotKey(Handle, id);
        _ids.Clear();
    }

    protected override void WndProc(ref Message m)
    {
        // Hotkey messages with ids we did not register go to the default handling.
        if (m.Msg == 0x0312 /* WM_HOTKEY */ && _ids.TryGetValue((int)m.WParam, out var action))
            Pressed?.Invoke(action);
        else
            base.WndProc(ref m);
    }

    public void Dispose()
    {
        UnregisterAll();
        // Mono's WinForms throws InvalidCastException when it destroys a bare NativeWindow (it
        // looks for a control behind the handle); the window then goes with the process.
        try { DestroyHandle(); } catch (InvalidCastException) { }
    }
}
