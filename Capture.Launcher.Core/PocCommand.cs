namespace Capture.Launcher.Core;

/// <summary>capture-poc のモード（メニュー順）。</summary>
public enum PocCommand
{
    Env,
    Bench,
    Border,
    Hotkey,
    Recover,
}
