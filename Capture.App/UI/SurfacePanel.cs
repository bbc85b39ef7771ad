namespace Capture.App.UI;

/// <summary>面の色を持つ入れ物。BorderTop などの辺に 1px の線を引く。</summary>
internal sealed class SurfacePanel : Panel
{
    public enum Tone { Surface, Alt }

    public SurfacePanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        ApplyTheme(Theme.Current);
    }

    public Tone Fill { get; set; }
    public bool BorderTop { get; set; }
    public bool BorderBottom { get; set; }
    public bool BorderLeft { get; set; }
    public bool BorderRight { get; set; }

    public void ApplyTheme(ThemePalette palette)
    {
        BackColor = Fill == Tone.Alt ? palette.SurfaceAlt : palette.Surface;
        ForeColor = palette.Text;
        Invalidate();
    }

    protected override void OnCreateControl()
    {
        base.OnCreateControl();
        ApplyTheme(Theme.Current);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Theme.Current.Border);
        int r = Width - 1, b = Height - 1;
        if (BorderTop) e.Graphics.DrawLine(pen, 0, 0, r, 0);
        if (BorderBottom) e.Graphics.DrawLine(pen, 0, b, r, b);
        if (BorderLeft) e.Graphics.DrawLine(pen, 0, 0, 0, b);
        if (BorderRight) e.Graphics.DrawLine(pen, r, 0, r, b);
    }
}
