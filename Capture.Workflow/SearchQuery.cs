/*
 * Parses a user's search text into at most 16 normalized, de-duplicated terms, then routes terms
 * of three or more text elements to an FTS5 MATCH expression and shorter ones to escaped LIKE
 * patterns for the caller to bind as parameters.
 */
using System.Globalization;
using System.Text;

namespace Capture.Workflow;

/// <summary>
/// 検索クエリの解析結果。
/// 3文字以上の語は全文検索（FTS）へ、1〜2文字の語は LIKE 検索へ回す前提で分ける。
/// </summary>
/// <param name="Terms">正規化済みの語句群（NFKC・空白区切り・引用符対応・重複排除・最大16語）。</param>
public sealed record SearchQuery(IReadOnlyList<string> Terms)
{
    public static SearchQuery Empty { get; } = new(Array.Empty<string>());

    public bool IsEmpty => Terms.Count == 0;

    /// <summary>Terms のうち、FTS に回せる語（3文字以上）。</summary>
    public IReadOnlyList<string> IndexedTerms => [.. Terms.Where(t => TextLength(t) >= 3)];

    /// <summary>Terms のうち、LIKE フォールバック専用の語（1〜2文字）。</summary>
    public IReadOnlyList<string> ShortTerms => [.. Terms.Where(t => TextLength(t) < 3)];

    /// <summary>
    /// クエリ文字列を語句群に解析する。
    /// 空白区切りで語句を取り出し、二重引用符で囲まれた範囲は空白を含んだまま 1 語と
    /// する（引用符はトークン化のみに使い語として保持しない）。NFKC 正規化・空要素除去
    /// してから重複排除（大文字小文字無視）・上位 16 語に絞る。
    /// </summary>
    public static SearchQuery Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Empty;
        }

        var terms = new List<string>();
        var sb = new StringBuilder();
        void Flush()
        {
            string t = sb.ToString().Trim();
            sb.Clear();
            if (t.Length > 0 && t.Length <= 200) // 極端に長い語は捨てる
            {
                terms.Add(t);
            }
        }
        bool inQuote = false;
        // NFKC runs before tokenizing so full-width letters, digits and quote marks fold to their
        // ASCII forms and split or group like typed ASCII.
        string normalized = text.Normalize(NormalizationForm.FormKC);
        foreach (char c in normalized)
        {
            if (c == '"')
            {
                // A quote both toggles the mode and ends the current term, so ab"cd ef" yields ab
                // and cd ef, and an unclosed quote keeps the rest as one term.
                inQuote = !inQuote;
                Flush();
                continue;
            }
            if (!inQuote && (char.IsWhiteSpace(c) || c == '　'))
            {
                Flush();
                continue;
            }
            sb.Append(c);
        }
        Flush();

        // De-duplication keeps the first spelling seen and runs before the 16-term cap, so repeats
        // do not use up slots.
        return new SearchQuery([.. terms.Distinct(StringComparer.OrdinalIgnoreCase).Take(16)]);
    }

    /// <summary>
    /// IndexedTerms を語ごとにダブルクォートで囲み、AND で連結した FTS5 の MATCH 式を返す
    /// （該当語が無ければ null）。引用符自体は語ごと二重化してエスケープする。
    /// </summary>
    public string? ToFtsMatch()
    {
        IReadOnlyList<string> indexed = IndexedTerms;
        return indexed.Count == 0
            ? null
            : string.Join(" AND ", indexed.Select(t => $"\"{t.Replace("\"", "\"\"")}\""));
    }

    /// <summary>
    /// LIKE の部分一致パターン（<c>%語%</c>）を返す。
    /// `\` `%` `_` の 3 文字を `\` でエスケープするので、呼び出し側は
    /// `LIKE @pat ESCAPE '\'` のようにパラメータとして渡して使う。語の正規化はしない。
    /// </summary>
    public static string ToLikePattern(string term)
    {
        var sb = new StringBuilder("%");
        foreach (char c in term)
        {
            if (c is '%' or '_' or '\\')
            {
                sb.Append('\\');
            }
            sb.Append(c);
        }
        return sb.Append('%').ToString();
    }

    /// <summary>
    /// Counts text elements, not UTF-16 units, so an emoji written as a surrogate pair counts as
    /// one, and two kanji count as two and land in ShortTerms.
    /// </summary>
    private static int TextLength(string s)
        => new StringInfo(s).LengthInTextElements;
}
