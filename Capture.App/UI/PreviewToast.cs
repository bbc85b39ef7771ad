namespace Capture.App.UI;

/// <summary>ポップアップのボタン。Glyph は Segoe MDL2 Assets の文字。</summary>
internal sealed record ToastAction(string Glyph, string Text, Action Run);

/// <summary>
/// 撮影の後に画面の右下に出す小さなポップアップ（同時にひとつ）。サムネイル・題・説明と操作ボタン。
/// 本体のクリックで <c>open</c>、サムネイルのドラッグでファイルを他のアプリへ渡せる。マウスが乗っている間は消えない。
/// </summary>
internal static class PreviewToast
{
    private static ToastForm? _current;

    /// <summary>サムネイルはポップアップが持ち、閉じるときに破棄する。</summary>
    public static void Show(Bitmap thumbnail, string title, string detail, bool warning, string? filePath,
        Action? open, IReadOnlyList<ToastAction> actions, int seconds, Point near)
    {
        CloseCurrent();
        // 撮った場所のある画面の右下に出す。説明が書き換わって大きさが変わっても右下は動かさない。
        var area = Screen.FromPoint(near).WorkingArea;
        var corner = new Point(area.Right - 16, area.Bottom - 16);
        var form = new ToastForm(thumbnail, title, filePath, open, actions, seconds);
        form.SizeChanged += (_, _) => form.Location = new Point(corner.X - form.Width, corner.Y - form.Height);
        form.SetDetail(detail, warning);
        form.PerformLayout();
        form.Location = new Point(corner.X - form.Width, corner.Y - form.Height);
        form.FormClosed += (_, _) => { if (_current == form) _current = null; };
        _current = form;
        form.Show();
    }

    /// <summary>いま出ているポップアップの説明を書き換える（自動 OCR で個人情報の候補が見つかったときなど）。</summary>
    public static void UpdateDetail(string detail, bool warning) => _current?.SetDetail(detail, warning);

    public static void CloseCurrent()
    {
        var form = _current;
        _current = null;
        form?.Close();
    }

    private sealed class ToastForm : Form
    {
        private readonly Label _detail;
        private readonly Bitmap _thumbnail;
        private readonly System.Windows.Forms.Timer _timer = new();
        private readonly TableLayoutPanel _layout;
        private Point _press;

        public ToastForm(Bitmap thumbnail, string title, string? filePath, Action? open,
            IReadOnlyList<ToastAction> actions, int seconds)
        {
            _thumbnail = thumbnail;
            Dpi.BeginDesign(this);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(1);
            Text = title;
            Font = Theme.Body;

            var palette = Theme.Current;
            BackColor = palette.Border;
            _layout = new TableLayoutPanel
            {
                ColumnCount = 2, AutoSize = true, BackColor = palette.Surface, ForeColor = palette.Text,
                Padding = new Padding(12), Margin = Padding.Empty,
            };
            var picture = new PictureBox
            {
                Image = thumbnail, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(128, 96),
                Margin = new Padding(0, 0, 12, 0), Cursor = open is null ? Cursors.Default : Cursors.Hand,
            };
            var titleLabel = new Label { Text = title, Font = Theme.BodyBold, AutoSize = true, Margin = new Padding(0, 0, 0, 4) };
            _detail = new Label { AutoSize = true, MaximumSize = new Size(280, 0), Font = Theme.Caption };
            var text = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
            text.Controls.AddRange([titleLabel, _detail]);
            var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
            foreach (var a in actions)
            {
                var b = new FlatButton { Text = a.Text, Icon = a.Glyph, Kind = ButtonKind.Secondary, AutoSize = true, Height = 30, Margin = new Padding(0, 0, 6, 0) };
                b.Click += (_, _) => { Close(); a.Run(); };
                buttons.Controls.Add(b);
            }
            _layout.Controls.Add(picture, 0, 0);
            _layout.SetRowSpan(picture, 2);
            _layout.Controls.Add(text, 1, 0);
            _layout.Controls.Add(buttons, 1, 1);
            Controls.Add(_layout);

            // 本体のクリックで開く（ボタンは除く）。サムネイルはドラッグするとファイルとして渡す。
            foreach (var c in new Control[] { _layout, picture, titleLabel, _detail, text })
                c.Click += (_, _) => { if (open is null) return; Close(); open(); };
            picture.MouseDown += (_, e) => _press = e.Location;
            picture.MouseMove += (_, e) =>
            {
                if (filePath is null || e.Button != MouseButtons.Left
                    || Math.Abs(e.X - _press.X) < SystemInformation.DragSize.Width && Math.Abs(e.Y - _press.Y) < SystemInformation.DragSize.Height)
                    return;
                picture.DoDragDrop(new DataObject(DataFormats.FileDrop, new[] { filePath }), DragDropEffects.Copy);
            };
            Dpi.EndDesign(this);

            // 時間が来ても、マウスが乗っている間は出したままにする（離れてから 1 秒以内に閉じる）。
            _timer.Interval = Math.Max(1, seconds) * 1000;
            _timer.Tick += (_, _) =>
            {
                if (!Bounds.Contains(Cursor.Position)) Close();
                else _timer.Interval = 1000;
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

        public void SetDetail(string detail, bool warning)
        {
            _detail.Text = detail;
            _detail.ForeColor = warning ? Theme.Current.Danger : Theme.Current.TextMuted;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _timer.Dispose();
                _thumbnail.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
