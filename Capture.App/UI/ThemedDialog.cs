namespace Capture.App.UI;

/// <summary>配色に従うダイアログの枠。上から順に並ぶ Body と、右下のボタンの列。</summary>
internal class ThemedDialog : Form
{
    readonly FlowLayoutPanel _footer = new() { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Anchor = AnchorStyles.Right, Margin = new Padding(0, 16, 0, 0), BackColor = Color.Transparent };

    protected ThemedDialog(string title)
    {
        Text = title;
        Font = Theme.Body;
        Icon = Program.AppIcon;
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        KeyPreview = true;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(20);
        var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, BackColor = Color.Transparent };
        layout.Controls.Add(Body);
        layout.Controls.Add(_footer);
        Controls.Add(layout);
    }

    protected FlowLayoutPanel Body { get; } = new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, BackColor = Color.Transparent, Margin = Padding.Empty };

    /// <summary>右から順に足す。result が None でなければ、押すとその結果で閉じる（モードレスで開いたときも）。</summary>
    protected FlatButton AddButton(string text, DialogResult result, ButtonKind kind)
    {
        var button = new FlatButton { Text = text, Kind = kind, Size = new Size(110, 36), Margin = new Padding(8, 0, 0, 0) };
        if (result != DialogResult.None) button.Click += (_, _) => Finish(result);
        _footer.Controls.Add(button);
        return button;
    }

    // DialogResult を入れて閉じるのはモーダルのときだけなので、Show() で開いたときは自分で閉じる。
    private void Finish(DialogResult result)
    {
        DialogResult = result;
        if (!Modal) Close();
    }

    protected override void OnLoad(EventArgs e)
    {
        Dpi.ScaleNew(this, this);
        Theme.Apply(this);
        base.OnLoad(e);
    }

    protected override bool ProcessDialogKey(Keys keyData)
    {
        if (keyData == Keys.Escape) { Finish(DialogResult.Cancel); return true; }
        return base.ProcessDialogKey(keyData);
    }
}
