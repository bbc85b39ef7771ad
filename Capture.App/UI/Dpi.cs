using System.Runtime.CompilerServices;

namespace Capture.App.UI;

/// <summary>
/// 画面は 96 DPI の数字で組み（BeginDesign〜EndDesign）、最後にその画面の倍率で大きさをそろえる。
/// </summary>
internal static class Dpi
{
    static readonly bool OnMono = Type.GetType("Mono.Runtime") is not null;
    static float _screenDpi;

    /// <summary>その部品のある画面の倍率（96 DPI で 1）。</summary>
    public static float Scale(Control control) => (OnMono ? ScreenDpi() : DeviceDpi(control)) / 96f;

    public static void BeginDesign(Form form)
    {
        form.AutoScaleMode = AutoScaleMode.None;
        form.SuspendLayout();
    }

    public static void EndDesign(Form form)
    {
        ScaleBy(form, Scale(form));
        form.ResumeLayout();
    }

    /// <summary>後から足した部品を、置き先の画面の倍率にそろえる。</summary>
    public static void ScaleNew(Control added, Control host) => ScaleBy(added, Scale(host));

    /// <summary>作業領域（タスクバーを除いた画面）に収まる大きさにする。</summary>
    public static void FitToWorkingArea(Form form)
    {
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        form.MinimumSize = new Size(Math.Min(form.MinimumSize.Width, area.Width), Math.Min(form.MinimumSize.Height, area.Height));
        form.Size = new Size(Math.Min(form.Width, area.Width), Math.Min(form.Height, area.Height));
    }

    static void ScaleBy(Control control, float factor)
    {
        if (factor != 1f) control.Scale(new SizeF(factor, factor));
    }

    // Mono の WinForms には DeviceDpi がない。名前を出すのはここだけにし、Mono では呼ばない。
    [MethodImpl(MethodImplOptions.NoInlining)]
    static float DeviceDpi(Control control) => control.DeviceDpi;

    static float ScreenDpi()
    {
        if (_screenDpi == 0)
        {
            using var g = Graphics.FromHwnd(IntPtr.Zero);
            _screenDpi = g.DpiX;
        }
        return _screenDpi;
    }
}
