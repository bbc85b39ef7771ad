/*
 * Asks for one line of text in a modal themed dialog. Ask builds a private Prompt, shows it over
 * the owner and reads the text box before the using block disposes it. Any close other than OK,
 * including Cancel or the window's close box, gives null.
 */
namespace Capture.App.UI;

/// <summary>1 行の入力を尋ねる。</summary>
internal static class InputDialog
{
    /// <returns>取り消されたら null。</returns>
    public static string? Ask(IWin32Window owner, string title, string label, string initialValue)
    {
        using var dialog = new Prompt(title, label, initialValue);
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.Value : null;
    }

    sealed class Prompt : ThemedDialog
    {
        readonly TextBox _box = new() { Width = 360, BorderStyle = BorderStyle.FixedSingle };

        public Prompt(string title, string label, string initialValue) : base(title)
        {
            Body.Controls.Add(new ThemedLabel { Text = label, Margin = new Padding(0, 0, 0, 4) });
            _box.Text = initialValue;
            Body.Controls.Add(_box);
            AddButton("キャンセル", DialogResult.Cancel, ButtonKind.Secondary);
            AddButton("OK", DialogResult.OK, ButtonKind.Primary);
            // Focus and select-all run on Shown, once the dialog is visible, so typing at once
            // replaces the initial value.
            Shown += (_, _) => { _box.Focus(); _box.SelectAll(); };
        }

        public string Value => _box.Text;

        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Enter is taken here and closes the dialog as OK, whichever control has focus.
            // Returning true consumes the key; every other key goes to the base handling.
            if (keyData == Keys.Enter) { DialogResult = DialogResult.OK; return true; }
            return base.ProcessDialogKey(keyData);
        }
    }
}
