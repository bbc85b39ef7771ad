namespace Capture.App.UI;

/// <summary>配色に従う文字。Muted は控えめな色、Danger は注意の色。</summary>
internal sealed class ThemedLabel : Label
{
    public ThemedLabel()
    {
        AutoSize = true;
        BackColor = Color.Transparent;
        UseMnemonic = false;
        ApplyTheme(Theme.Current);
    }

    public bool Muted { get; set; }
    public bool Danger { get; set; }

    /// <summary>Muted・Danger を変えた後に呼ぶ（Theme.Apply も呼ぶ）。</summary>
    public void ApplyTheme(ThemePalette palette)
        => ForeColor = Danger ? palette.Danger : Muted ? palette.TextMuted : palette.Text;

    protected override void OnCreateControl()
    {
        base.OnCreateControl();
        ApplyTheme(Theme.Current);
    }
}
