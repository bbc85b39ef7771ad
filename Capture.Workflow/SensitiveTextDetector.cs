/*
 * Scans each OCR line for personal data and turns every hit into a masked finding with a padded
 * rectangle. Find rebuilds the line text with LineText.Build and gathers character spans in
 * Collect from regexes, check-digit tests, honorific, label and keyword searches. Merge then folds
 * overlapping spans, and the same LineText maps each merged span back to word rectangles. Mask
 * produces the display value for each kind, and ToImageBoxes shifts the rectangles into image
 * space. Span offsets index the normalized line text, so they only make sense against the LineText
 * that produced them.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Capture.Workflow;

/// <summary>Finds personal data in OCR text lines, masks it and maps it back to the
/// rectangles that cover it.</summary>
public static partial class SensitiveTextDetector
{
    /// <summary>
    /// A single optional space is allowed around the @ and each dot, because OCR can split one
    /// address into several words; Mask removes those spaces from the domain part.
    /// </summary>
    [GeneratedRegex(@"[A-Za-z0-9._%+\-]+ ?@ ?[A-Za-z0-9\-]+(?: ?\. ?[A-Za-z0-9\-]+)* ?\. ?[A-Za-z]{2,24}")]
    private static partial Regex EmailRx();
    // Hyphen and dash variants accepted as separators.
    private const string Dash = "\\-‐‑‒–—―ー−－";
    /// <summary>
    /// The lookarounds stop a match from starting or ending inside a longer digit run. Matches are
    /// only candidates; IsPhone checks the digit count and prefix.
    /// </summary>
    [GeneratedRegex("(?<![\\d])(?:\\+ ?81[ " + Dash + @"]?)?\(?\d{1,5}\)?[ " + Dash + @"]?\d{1,4}[ " + Dash + @"]?\d{3,4}(?![\d])")]
    private static partial Regex PhoneRx();
    /// <summary>
    /// Three digits, a dash variant and four digits; a match counts only when IsPostalContext finds
    /// a 〒 or a prefecture name next to it.
    /// </summary>
    [GeneratedRegex("(?<![\\d])\\d{3}[" + Dash + @"]\d{4}(?![\d])")]
    private static partial Regex PostalRx();
    /// <summary>
    /// Three groups of four digits with at most one space or hyphen between groups. The lookarounds
    /// also reject a separator followed by a digit, so a run such as 1234 5678 9012 3 does not
    /// match.
    /// </summary>
    [GeneratedRegex(@"(?<![\d][ \-]?)\d{4}[ \-]?\d{4}[ \-]?\d{4}(?![ \-]?\d)")]
    private static partial Regex TwelveDigitsRx();
    /// <summary>
    /// Between 13 and 19 digits, each optionally preceded by one space or hyphen, with the same
    /// edge rules as the twelve-digit pattern.
    /// </summary>
    [GeneratedRegex(@"(?<![\d][ \-]?)\d(?:[ \-]?\d){12,18}(?![ \-]?\d)")]
    private static partial Regex CardRx();
    /// <summary>
    /// Each octet is limited to 0–255 without leading zeros. The lookarounds forbid neighbouring
    /// digits or dots, so a dotted run with more than four parts is not partly matched.
    /// </summary>
    [GeneratedRegex(@"(?<![\d.])(?:(?:25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)\.){3}(?:25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)(?![\d.])")]
    private static partial Regex IpRx();
    [GeneratedRegex(@"https?://[^\s　]+")]
    private static partial Regex UrlRx();
    /// <summary>
    /// Group 1 is a run of 2–10 ideographs or katakana and group 2 is the suffix; only group 1 is
    /// masked.
    /// </summary>
    [GeneratedRegex(@"([\p{IsCJKUnifiedIdeographs}\p{IsKatakana}々ー]{2,10})(様|さん|殿)")]
    private static partial Regex HonorificRx();

    /// <summary>
    /// Compared with EndsWith against the name plus suffix, so a longer run that ends in one of
    /// these words is skipped as well.
    /// </summary>
    private static readonly string[] NotNames = ["仕様", "同様", "模様", "多様", "異様", "一様", "有様", "態様", "両様", "別様", "左様", "斯様", "如何様", "神様", "仏様", "客様", "皆様", "当者様", "係者様", "業者様", "会員様", "利用者様", "加入者様", "契約者様", "申込者様", "受講者様", "参加者様", "皆さん", "父さん", "母さん", "兄さん", "姉さん", "奥さん", "爺さん", "婆さん", "嬢さん", "坊さん", "医者さん", "御殿", "宮殿", "神殿", "殿堂", "貴殿"];
    // Form labels whose following value is masked.
    private static readonly string[] Labels = ["マイナンバー", "個人番号", "基礎年金番号", "保険証番号", "免許証番号", "パスポート番号", "在留カード番号", "クレジットカード番号", "カード番号", "口座番号", "口座名義", "社員番号", "従業員番号", "職員番号", "学籍番号", "会員番号", "顧客番号", "お客様番号", "契約番号", "証券番号", "患者番号", "受給者番号", "生年月日", "お名前", "フリガナ", "ふりがな", "氏名", "住所", "ご住所", "所在地", "電話番号", "携帯番号", "携帯電話", "携帯", "電話", "TEL", "Tel", "FAX", "Fax", "メールアドレス", "Eメール", "E-mail", "Email", "e-mail", "メール", "ユーザーID", "ユーザー名", "ログインID", "パスワード", "暗証番号"];
    /// <summary>
    /// Used by IsPostalContext: a postal match counts when the text after it starts with one of
    /// these names.
    /// </summary>
    private static readonly string[] Prefectures = "北海道,青森,岩手,宮城,秋田,山形,福島,茨城,栃木,群馬,埼玉,千葉,東京,神奈川,新潟,富山,石川,福井,山梨,長野,岐阜,静岡,愛知,三重,滋賀,京都,大阪,兵庫,奈良,和歌山,鳥取,島根,岡山,広島,山口,徳島,香川,愛媛,高知,福岡,佐賀,長崎,熊本,大分,宮崎,鹿児島,沖縄".Split(',');

    public static IReadOnlyList<SensitiveFinding> Find(IReadOnlyList<OcrLine> lines, SensitiveOptions? options = null)
    {
        // Keywords are NFKC-normalized to match the NFKC line text. Entries shorter than two
        // characters after trimming are dropped, and duplicates that differ only in case are
        // removed.
        options ??= SensitiveOptions.Default;
        var keywords = options.Keywords.Select(k => k.Normalize(NormalizationForm.FormKC).Trim())
            .Where(k => k.Length >= 2).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var results = new List<SensitiveFinding>();

        foreach (var line in lines)
        {
            var layout = LineText.Build(line);
            if (layout.Value.Length == 0) continue;
            var spans = new List<(int Start, int End, SensitiveKind Kind)>();
            Collect(layout.Value, options, keywords, spans);
            foreach (var (start, end, kind) in Merge(spans))
            {
                var value = layout.Value[start..end];
                var boxOpt = layout.BoxOf(start, end);
                // This is null when the span covers only inserted spaces.
                if (boxOpt is not { } box) continue;   // no word covers the span, nothing to redact
                // Padding is 12% of the box height, but at least 2; for a height of 30 it is 3.6
                // on each side.
                var pad = Math.Max(2d, box.Height * 0.12);
                // The value is trimmed before masking so spaces at the span edges do not reach the
                // reported or masked text; the box still covers the whole span.
                results.Add(new SensitiveFinding(kind, value.Trim(), Mask(value.Trim(), kind), new[] { box.Inflate(pad) }));
            }
        }
        return results;
    }

    /// <summary>Image-space rectangles for the findings, shifted by the offset and
    /// clipped to the image.</summary>
    public static IReadOnlyList<BoxD> ToImageBoxes(IEnumerable<SensitiveFinding> findings, double offsetX, double offsetY, double imageWidth, double imageHeight)
    {
        var boxes = new List<BoxD>();
        foreach (var f in findings)
            foreach (var b in f.Boxes)
            {
                var l = Math.Max(0, b.X + offsetX);
                var t = Math.Max(0, b.Y + offsetY);
                var r = Math.Min(imageWidth, b.Right + offsetX);
                var bt = Math.Min(imageHeight, b.Bottom + offsetY);
                // Boxes narrower or shorter than one unit after clipping are dropped, including
                // boxes that lie wholly outside the image.
                if (r - l >= 1 && bt - t >= 1) boxes.Add(new BoxD(l, t, r - l, bt - t));
            }
        return boxes;
    }

    internal static void Collect(string s, SensitiveOptions options, IReadOnlyList<string> keywords,
        List<(int Start, int End, SensitiveKind Kind)> spans)
    {
        foreach (Match m in EmailRx().Matches(s)) spans.Add((m.Index, m.Index + m.Length, SensitiveKind.Email));
        // My Number before credit card: a 12-digit run that passes the check digit.
        foreach (Match m in TwelveDigitsRx().Matches(s))
            if (IsMyNumber(Digits(m.Value)))
                spans.Add((m.Index, m.Index + m.Length, SensitiveKind.MyNumber));
        foreach (Match m in CardRx().Matches(s))
        {
            var d = Digits(m.Value);
            // Twelve-digit My Number runs never reach this test because the pattern needs at least
            // 13 digits. Candidates must pass Luhn and start with a digit from 2 to 6.
            if (d.Length is >= 13 and <= 19 && LuhnValid(d) && d[0] is >= '2' and <= '6')
                spans.Add((m.Index, m.Index + m.Length, SensitiveKind.CreditCard));
        }
        foreach (Match m in PhoneRx().Matches(s))
            if (IsPhone(m.Value))
                spans.Add((m.Index, m.Index + m.Length, SensitiveKind.Phone));
        foreach (Match m in PostalRx().Matches(s))
            if (IsPostalContext(s, m.Index, m.Index + m.Length))
            {
                // start the mask at the 〒 (and the space after it) so the mark is covered too
                var start = m.Index;
                // Widening the span here does not change the match itself; Merge later joins it
                // with any overlapping span.
                if (start > 0 && s[start - 1] == '〒') start--;
                else if (start > 1 && s[start - 1] == ' ' && s[start - 2] == '〒') start -= 2;
                spans.Add((start, m.Index + m.Length, SensitiveKind.PostalCode));
            }
        if (options.IpAddresses)
            foreach (Match m in IpRx().Matches(s)) spans.Add((m.Index, m.Index + m.Length, SensitiveKind.IpAddress));
        if (options.Urls)
            foreach (Match m in UrlRx().Matches(s)) spans.Add((m.Index, m.Index + m.Length, SensitiveKind.Url));
        if (options.PersonNames)
            foreach (Match m in HonorificRx().Matches(s))
            {
                var name = m.Groups[1];
                var whole = name.Value + m.Groups[2].Value;
                if (NotNames.Any(n => whole.EndsWith(n, StringComparison.Ordinal))) continue;
                // Runs that start with お or ご are skipped.
                if (name.Value.StartsWith("お", StringComparison.Ordinal) || name.Value.StartsWith("ご", StringComparison.Ordinal)) continue;
                spans.Add((name.Index, name.Index + name.Length, SensitiveKind.PersonName));
            }
        if (options.LabeledFields) CollectLabeled(s, spans);
        // The search ignores case and advances past each hit, so occurrences of one keyword never
        // overlap each other.
        foreach (var k in keywords)
        {
            var start = 0;
            while (start < s.Length)
            {
                var i = s.IndexOf(k, start, StringComparison.OrdinalIgnoreCase);
                if (i < 0) break;
                spans.Add((i, i + k.Length, SensitiveKind.Keyword));
                start = i + k.Length;
            }
        }
    }

    /// <summary>
    /// Only the first occurrence of each label in the line is examined. The value runs from after
    /// the separators to the end of the line, minus trailing whitespace.
    /// </summary>
    private static void CollectLabeled(string s, List<(int Start, int End, SensitiveKind Kind)> spans)
    {
        foreach (var label in Labels)
        {
            var idx = s.IndexOf(label, StringComparison.Ordinal);
            if (idx < 0) continue;
            var end = idx + label.Length;
            // a longer label starting at the same place wins
            if (end < s.Length && IsLabelChar(s[end]) && Labels.Any(l => l.Length > label.Length && s.AsSpan(idx).StartsWith(l, StringComparison.Ordinal))) continue;
            // value right after the label, across colon/space/fullwidth variants
            var v = end;
            var separated = false;
            while (v < s.Length && (s[v] is ' ' or ':' or '/' or '=' or '　' or '／' or '：' or '＝' or '…' or '・')) { separated = true; v++; }
            // without a separator the value must start with a letter, digit, bracket, + or 〒
            if (v >= s.Length || (!separated && !char.IsAsciiLetterOrDigit(s[v])
                && s[v] is not ('(' or '+' or '〒' or '（'))) continue;
            var e = s.Length;
            while (e > v && char.IsWhiteSpace(s[e - 1])) e--;
            if (e - v >= 1) spans.Add((v, e, SensitiveKind.LabeledField));
        }
    }

    private static bool IsLabelChar(char c) => OcrText.IsCjk(c) || char.IsLetter(c);

    /// <summary>
    /// Spans are sorted by start, longest first. A span that starts before the current end is
    /// absorbed, and the kind with the lower priority value wins; spans that only touch stay
    /// separate. For example, (0,20) and (5,9) become one span (0,20). Empty or inverted spans are
    /// dropped first.
    /// </summary>
    internal static IEnumerable<(int Start, int End, SensitiveKind Kind)> Merge(List<(int Start, int End, SensitiveKind Kind)> spans)
    {
        if (spans.Count == 0) yield break;
        var sorted = spans.Where(x => x.End > x.Start).OrderBy(x => x.Start).ThenByDescending(x => x.End).ToList();
        if (sorted.Count == 0) yield break;
        var current = sorted[0];
        foreach (var next in sorted.Skip(1))
        {
            if (next.Start < current.End)
            {
                var kind = SensitiveKindInfo.Priority(next.Kind) < SensitiveKindInfo.Priority(current.Kind) ? next.Kind : current.Kind;
                current = (current.Start, Math.Max(current.End, next.End), kind);
            }
            else
            {
                yield return current;
                current = next;
            }
        }
        yield return current;
    }

    /// <summary>
    /// Keeps ASCII digits only. The line text is NFKC-normalized, which turns fullwidth digits into
    /// ASCII ones.
    /// </summary>
    internal static string Digits(string s)
    {
        var copy = new StringBuilder(s.Length);
        foreach (var c in s) if (c is >= '0' and <= '9') copy.Append(c);
        return copy.ToString();
    }

    /// <summary>
    /// Spaces are removed first. For the +81 form, the 81 and any zeros after it are replaced by a
    /// single 0: +81 90-1234-5678 gives 819012345678, which becomes 09012345678. That has 11
    /// digits, starts with 0 and is not 00, so it passes. A + form without 81 fails.
    /// </summary>
    internal static bool IsPhone(string match)
    {
        var compact = match.Replace(" ", "", StringComparison.Ordinal);
        var digits = Digits(compact);
        if (compact.StartsWith('+'))
        {
            if (!digits.StartsWith("81", StringComparison.Ordinal)) return false;
            digits = "0" + digits[2..].TrimStart('0');
        }
        if (digits.Length is < 10 or > 11 || digits[0] != '0' || digits[1] == '0') return false;
        return true;
    }

    /// <summary>
    /// A match counts when a 〒 sits right before it, or one space before it, or when the text after
    /// it, less leading whitespace, starts with a prefecture name.
    /// </summary>
    private static bool IsPostalContext(string s, int start, int end)
    {
        if (start > 0 && s[start - 1] == '〒') return true;
        if (start > 1 && s[start - 1] == ' ' && s[start - 2] == '〒') return true;
        var rest = s.AsSpan(end).TrimStart();
        foreach (var p in Prefectures) if (rest.StartsWith(p, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Digits d[10] down to d[0] get weights 2–7, then 2–6. A remainder of 0 or 1 means the check
    /// digit is 0; otherwise it is 11 minus the remainder. For 123456789018, the weighted sum is
    /// 212 and the remainder is 3, so the check digit is 8 and the value passes.
    /// </summary>
    internal static bool IsMyNumber(string d)
    {
        if (d.Length != 12) return false;
        var sum = 0;
        for (var i = 1; i <= 11; i++)
        {
            var n = d[11 - i] - '0';
            var q = i <= 6 ? i + 1 : i - 5;
            sum += n * q;
        }
        var r = sum % 11;
        var check = r <= 1 ? 0 : 11 - r;
        return d[11] - '0' == check;
    }

    /// <summary>
    /// Starting from the rightmost digit, every second digit is doubled, and 9 is subtracted when
    /// the result is over 9. The sum must be a multiple of 10; for 18, 8 + 2 = 10 passes.
    /// </summary>
    internal static bool LuhnValid(string d)
    {
        var sum = 0;
        var dbl = false;
        for (var i = d.Length - 1; i >= 0; i--)
        {
            var n = d[i] - '0';
            if (dbl) { n *= 2; if (n > 9) n -= 9; }
            sum += n;
            dbl = !dbl;
        }
        return sum % 10 == 0;
    }

    /// <summary>
    /// For email, the first two characters of the local part are kept (one if the part has at most
    /// two), then at least one star; abcde becomes ab***. The domain is kept with its spaces
    /// removed. If the @ is missing or first, the value falls through to the default mask.
    /// </summary>
    internal static string Mask(string s, SensitiveKind kind)
    {
        switch (kind)
        {
            case SensitiveKind.Email:
                var at = s.IndexOf('@', StringComparison.Ordinal);
                if (at > 0)
                {
                    var local = s[..at].Trim();
                    var prefix = local.Length <= 2 ? local[..1] : local[..2];
                    return prefix + new string('*', Math.Max(1, local.Length - 2)) + s[at..].Replace(" ", "", StringComparison.Ordinal);
                }
                break;
            case SensitiveKind.MyNumber or SensitiveKind.CreditCard or SensitiveKind.Phone or SensitiveKind.PostalCode or SensitiveKind.IpAddress:
                // Only the last four ASCII digits stay visible and separators are unchanged, so
                // 090-1234-5678 becomes ***-****-5678.
                var kept = 0;
                var chars = s.ToCharArray();
                for (var i = chars.Length - 1; i >= 0; i--)
                {
                    var c = chars[i];
                    if (c is >= '0' and <= '9') { kept++; if (kept > 4) chars[i] = '*'; }
                }
                return new string(chars);
        }
        // The default keeps the first text element and puts one star for each later element.
        var sb = new StringBuilder();
        var keep = 0;
        var elements = System.Globalization.StringInfo.GetTextElementEnumerator(s);
        while (elements.MoveNext())
            sb.Append(keep++ == 0 ? (string)elements.Current : "*");
        return sb.ToString();
    }

    /// <summary>The normalized text of one OCR line plus a map from offsets back to word rectangles.</summary>
    internal sealed class LineText
    {
        private readonly OcrLine _line;
        /// <summary>
        /// There is one entry per character of Value: the word index and that character's
        /// fractional start and end within the word. Inserted spaces use word -1.
        /// </summary>
        private readonly List<(int Word, double Rx, double Rend)> _map;
        private LineText(OcrLine line, string value, List<(int, double, double)> map)
        {
            _line = line;
            Value = value;
            _map = map;
        }

        public string Value { get; }

        /// <summary>
        /// Words are joined with a space unless both neighbours are CJK or either neighbour is a
        /// joiner. Each text element is NFKC-normalized, and every character it yields shares the
        /// element's slice; in a four-element word, element 2 covers 0.5 to 0.75.
        /// </summary>
        public static LineText Build(OcrLine line)
        {
            var sb = new StringBuilder();
            var map = new List<(int, double, double)>();
            for (var wi = 0; wi < line.Words.Count; wi++)
            {
                var text = line.Words[wi].Text;
                // split per text element so each one maps to its share of the word
                var elements = new List<string>();
                var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator(text);
                while (enumerator.MoveNext()) elements.Add((string)enumerator.Current);
                // Words with empty text add nothing, not even a separating space.
                if (elements.Count == 0) continue;
                if (sb.Length > 0)
                {
                    // no space between CJK words or around joiner characters
                    var last = sb[^1];
                    var first = elements[0].Normalize(NormalizationForm.FormKC);
                    if (!(first.Length > 0 && ((OcrText.IsCjk(last) && OcrText.IsCjk(first[0])) || IsJoiner(last) || IsJoiner(first[0]))))
                    {
                        sb.Append(' ');
                        map.Add((-1, 0, 0));
                    }
                }
                for (var ei = 0; ei < elements.Count; ei++)
                {
                    var e = elements[ei].Normalize(NormalizationForm.FormKC);
                    for (var k = 0; k < e.Length; k++)
                    {
                        sb.Append(e[k]);
                        map.Add((wi, (double)ei / elements.Count, (double)(ei + 1) / elements.Count));
                    }
                }
            }
            return new LineText(line, sb.ToString(), map);
        }

        private static bool IsJoiner(char c) => c is '.' or '-' or '/' or '(' or ')' or '+'
            or ':' or '@' or '_' or '〒' or '‐' or '‑' or '‒' or '–' or '—' or '―' or '−' or 'ー';

        /// <summary>
        /// For each word the span touches, the smallest start and largest end fraction are kept and
        /// turned into a horizontal slice of that word's box. A word at X=100 with W=80 and
        /// fractions 0.25 to 0.75 gives X=120 and width 40. The slices are united into one box.
        /// </summary>
        public BoxD? BoxOf(int start, int end)
        {
            var perWord = new Dictionary<int, (double Rx, double Rend)>();
            for (var i = start; i < end && i < _map.Count; i++)
            {
                var (w, rx, rend) = _map[i];
                if (w < 0) continue;
                perWord[w] = perWord.TryGetValue(w, out var acc)
                    ? (Math.Min(acc.Rx, rx), Math.Max(acc.Rend, rend))
                    : (rx, rend);
            }
            BoxD? union = null;
            foreach (var (wi, (rx, rend)) in perWord)
            {
                var w = _line.Words[wi];
                var b = new BoxD(w.X + w.W * rx, w.Y, w.W * (rend - rx), w.H);
                union = union is { } u ? u.Union(b) : b;
            }
            return union;
        }
    }
}
