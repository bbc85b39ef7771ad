using Capture.Workflow;

namespace Capture.App.UI;

/// <summary>見つかった個人情報の候補を並べ、塗りつぶすものを人が選ぶ（初めは全部選んである）。</summary>
internal sealed class SensitiveReviewDialog : ThemedDialog
{
    private readonly IReadOnlyList<SensitiveFinding> _findings;
    private readonly CheckedListBox _list = new() { Width = 520, Height = 220, CheckOnClick = true, IntegralHeight = false };

    public SensitiveReviewDialog(IReadOnlyList<SensitiveFinding> findings) : base("個人情報を隠す")
    {
        _findings = findings;
        Body.Controls.Add(new ThemedLabel
        {
            Text = $"個人情報の候補が {findings.Count} 件見つかりました。塗りつぶすものにチェックを付けてください。",
            MaximumSize = new Size(520, 0),
        });
        foreach (var f in findings) _list.Items.Add($"{f.Kind.Label()}：{f.Preview}", true);
        Body.Controls.Add(_list);
        Body.Controls.Add(new ThemedLabel
        {
            Text = "塗りつぶした後、位置がずれていないか画像で確かめてから保存してください。読み取れなかった文字は候補に出ません。",
            Muted = true,
            Font = Theme.Caption,
            MaximumSize = new Size(520, 0),
        });
        AddButton("キャンセル", DialogResult.Cancel, ButtonKind.Secondary);
        AddButton("塗りつぶす", DialogResult.OK, ButtonKind.Primary);
    }

    /// <summary>チェックを付けたままの候補。</summary>
    public IReadOnlyList<SensitiveFinding> Selected => [.. _list.CheckedIndices.Cast<int>().Select(i => _findings[i])];
}
