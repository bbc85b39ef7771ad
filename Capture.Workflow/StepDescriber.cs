/*
 * Builds a one-sentence Japanese instruction for a recorded step from its action and the
 * accessibility element that was clicked. Describe picks a verb from the action and cleans the
 * element's name. It then chooses wording by MSAA role: a generic noun when no name remains, or a
 * role-specific phrase quoting the name. CleanName strips menu accelerators, mnemonic markers and
 * key hints, then Shorten caps the result at MaxNameLength text elements.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Capture.Workflow;

public static partial class StepDescriber
{
    // MSAA roles; these are OLEACC ROLE_SYSTEM_* codes.
    public const int TitleBar = 1;
    public const int MenuBar = 2;
    public const int ScrollBar = 3;
    public const int MenuPopup = 11;
    public const int MenuItem = 12;
    public const int Document = 15;
    public const int Pane = 16;
    public const int Dialog = 18;
    public const int ToolBar = 22;
    public const int Table = 24;
    public const int ColumnHeader = 25;
    public const int RowHeader = 26;
    public const int Cell = 29;
    public const int Link = 30;
    public const int List = 33;
    public const int ListItem = 34;
    public const int Outline = 35;
    public const int OutlineItem = 36;
    public const int PageTab = 37;
    public const int Graphic = 40;
    public const int StaticText = 41;
    public const int Text = 42;
    public const int PushButton = 43;
    public const int CheckButton = 44;
    public const int RadioButton = 45;
    public const int ComboBox = 46;
    public const int DropList = 47;
    public const int Slider = 51;
    public const int SpinButton = 52;
    public const int ButtonDropDown = 56;
    public const int ButtonMenu = 57;
    public const int ButtonDropDownGrid = 58;
    public const int PageTabList = 60;
    public const int SplitButton = 62;
    public const int OutlineButton = 64;

    /// <summary>
    /// Counted in text elements, with the ellipsis included in the count.
    /// </summary>
    public const int MaxNameLength = 40;

    public static string Describe(StepAction action, StepElement? element,
        string? appName = null)
    {
        // Returns fixed text whatever the element is.
        if (action == StepAction.TypePhrase) return "この画面を確認します。";

        // A password field's name is blanked so it never reaches any sentence.
        var cleanName = element?.IsPassword == true ? "" : CleanName(element?.Name);
        var role = element?.Role ?? 0;
        var verb = action switch
        {
            StepAction.DoubleClick => "ダブルクリックします",
            StepAction.RightClick => "右クリックします",
            StepAction.Drag => "ドラッグします",
            _ => "クリックします",
        };

        if (element?.IsPassword == true)
            return $"パスワードの入力欄を{verb}。";

        // Dragging title-bar drag region
        if (role == TitleBar && action == StepAction.Drag)
            return "ウィンドウのタイトルバーをドラッグして、ウィンドウを動かします。";

        // With no usable name, the role alone decides the noun, for example an unnamed PushButton
        // gets the button noun.
        if (cleanName.Length == 0)
        {
            var noun = role switch
            {
                PushButton or ButtonDropDown or ButtonMenu or ButtonDropDownGrid or
                    SplitButton or OutlineButton => "ボタン",
                Text => "入力欄",
                Cell => "セル",
                ScrollBar => "スクロールバー",
                TitleBar => "ウィンドウのタイトルバー",
                MenuItem => "メニューの項目",
                PageTab => "タブ",
                Link => "リンク",
                CheckButton => "チェックボックス",
                RadioButton => "選択肢",
                ComboBox or DropList => "一覧",
                ListItem or OutlineItem => "一覧の項目",
                _ => "",
            };
            // For roles without a noun, the sentence uses the cleaned app name, or a generic place
            // if that is empty too.
            if (noun.Length == 0)
            {
                var app = CleanName(appName);
                return app.Length > 0 ? $"{app}の画面を{verb}。" : $"この場所を{verb}。";
            }
            return $"{noun}を{verb}。";
        }

        // Arms are tried in order, and a when guard covers the whole or-pattern. So a CheckButton
        // that is double-clicked falls through to the last, generic arm.
        return role switch
        {
            PushButton or ButtonDropDown or ButtonMenu or ButtonDropDownGrid or
                SplitButton or OutlineButton =>
                action == StepAction.Click ? $"［{cleanName}］ボタンをクリックします。"
                    : $"［{cleanName}］ボタンを{verb}。",
            MenuItem =>
                action == StepAction.Click ? $"メニューの［{cleanName}］をクリックします。"
                    : $"メニューの［{cleanName}］を{verb}。",
            PageTab => $"［{cleanName}］タブを{verb}。",
            Link => $"リンク「{cleanName}」を{verb}。",
            CheckButton when action == StepAction.Click => $"［{cleanName}］のチェックを切り替えます。",
            RadioButton when action == StepAction.Click => $"［{cleanName}］を選びます。",
            ComboBox or DropList when action == StepAction.Click => $"［{cleanName}］の一覧を開きます。",
            ListItem or OutlineItem when action == StepAction.Click => $"「{cleanName}」を選びます。",
            ListItem or OutlineItem when action == StepAction.DoubleClick => $"「{cleanName}」をダブルクリックして開きます。",
            Text when action == StepAction.Click => $"［{cleanName}］の入力欄をクリックします。",
            Cell => $"セル「{cleanName}」を{verb}。",
            TitleBar => $"「{cleanName}」のタイトルバーを{verb}。",
            Slider or SpinButton => $"［{cleanName}］を操作します。",
            _ => $"「{cleanName}」を{verb}。",
        };
    }

    // MSAA Name → display text: strip the accelerator text after TAB, the
    // MSAA mnemonic markers (& marks the next letter; && is a literal &),
    // bracketed hints ("(&A)", "(ＸＸ)") at the end, outer bracket pairs,
    // and collapse whitespace; empty name → "".
    public static string CleanName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        var clean = name;
        var tab = clean.IndexOf('\t');
        if (tab >= 0) clean = clean.Substring(0, tab);
        // "&File" becomes "File" and "A&&B" becomes "A&B". A lone trailing & stays, because the
        // lookahead needs a following character.
        clean = AccessKey().Replace(clean, m => m.Value == "&&" ? "&" : "");
        // This runs after the mnemonic pass, so "保存(&S)..." has already become "保存(S)..." and ends
        // as "保存...". The hint is removed only when nothing but dots or an ellipsis follows it.
        clean = AccessKeyHint().Replace(clean, "");
        // Each bracket character is trimmed independently at both ends, so "[OK]" becomes "OK" and
        // "「x］" becomes "x".
        clean = Spaces().Replace(clean, " ").Trim().Trim('[', ']', '［', '］', '「', '」');
        // A name made only of brackets or markers comes out empty here.
        if (clean.Length == 0) return "";
        return Shorten(clean, MaxNameLength);
    }

    /// <summary>
    /// With max 40, a 41-element name keeps 39 elements plus '…', giving 40 in total. A 40-element
    /// name is returned whole.
    /// </summary>
    private static string Shorten(string s, int max)
    {
        // Text elements, so a combining mark or surrogate pair is never split in half.
        var e = System.Globalization.StringInfo.GetTextElementEnumerator(s);
        var sb = new StringBuilder();
        var count = 0;
        while (e.MoveNext())
        {
            // At the last slot, the code looks one element ahead to decide between that element
            // and the ellipsis.
            if (count == max - 1)
            {
                // Keep the last element when it is the only one left; otherwise end with an ellipsis.
                var tail = e.GetTextElement();
                if (e.MoveNext()) return sb.Append('…').ToString();
                return sb.Append(tail).ToString();
            }
            sb.Append(e.GetTextElement()); count++;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Matches a doubled ampersand first, so "&amp;&amp;" is never read as a marker before another
    /// '&amp;'.
    /// </summary>
    [GeneratedRegex(@"&&|&(?=.)")]
    private static partial Regex AccessKey();
    /// <summary>
    /// Accepts ASCII or full-width parentheses around one letter or digit.
    /// </summary>
    [GeneratedRegex(@"[\(（][A-Za-z0-9][\)）](?=\s*(\.\.\.|…)?\s*$)")]
    private static partial Regex AccessKeyHint();
    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}
