using Capture.App.Core;

namespace Capture.App.UI;

/// <summary>読み取った文字を、直せる箱で見せる。［コピー］で箱の中身（直した後の文字）をクリップボードへ。</summary>
internal sealed class TextResultDialog : ThemedDialog
{
    public TextResultDialog(string title, string text, string note) : base(title)
    {
        var box = new TextBox
        {
            Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"), Multiline = true, ScrollBars = ScrollBars.Vertical,
            Width = 560, Height = 320, BorderStyle = BorderStyle.FixedSingle, Font = Theme.Body,
        };
        Body.Controls.Add(new ThemedLabel { Text = note, Muted = true, Font = Theme.Caption, MaximumSize = new Size(560, 0) });
        Body.Controls.Add(box);
        // 開いたときに全体が選ばれていると、打ち込んだ一文字で消えてしまう。
        Shown += (_, _) => box.Select(0, 0);
        AddButton("閉じる", DialogResult.Cancel, ButtonKind.Secondary);
        var copy = AddButton("コピー", DialogResult.None, ButtonKind.Primary);
        copy.Icon = "\uE8C8";
        copy.Click += (_, _) =>
        {
            if (ClipboardService.SetText(box.Text)) copy.Text = "コピーしました";
        };
    }
}
