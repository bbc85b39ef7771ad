namespace Capture.App.UI;

/// <summary>
/// 遅延撮影の秒読み。前面に出るが入力を奪わない（開いたメニューが閉じないように）。
/// 0 になると DialogResult.OK で閉じ、［やめる］では Cancel で閉じる。
/// </summary>
internal sealed class CountdownForm : Form
{
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private readonly Label _count;
    private int _left;

    public CountdownForm(int seconds)
    {
        _left = seconds;
        Dpi.BeginDesign(this);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        Text = "遅延撮影";
        Font = Theme.Body;
        BackColor = Theme.Current.Surface;
        ForeColor = Theme.Current.Text;
        ClientSize = new Size(240, 132);

        _count = new Label
        {
            Text = _left.ToString(), Font = new Font(Theme.Body.FontFamily, 28, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(0, 8, 240, 56),
        };
        var note = new Label
        {
            Text = "秒後に撮影します。", ForeColor = Theme.Current.TextMuted, Font = Theme.Caption,
            TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(8, 64, 224, 24),
        };
        var cancel = new FlatButton { Text = "やめる", Icon = "\uE711", Kind = ButtonKind.Secondary, Bounds = new Rectangle(70, 92, 100, 32) };
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        Controls.AddRange([_count, note, cancel]);
        Dpi.EndDesign(this);

        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        Location = new Point(area.Right - Width - 16, area.Bottom - Height - 16);
        _timer.Tick += (_, _) =>
        {
            if (--_left > 0) { _count.Text = _left.ToString(); return; }
            _timer.Stop();
            DialogResult = DialogResult.OK;
            Close();
        };
        _timer.Start();
    }

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ExStyle |= 0x08000088;   // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST
            return cp;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
            _count.Font.Dispose();
        }
        base.Dispose(disposing);
    }
}
