/*
 * Builds export file names. Format fills template tokens matched by Token and passes the result
 * through Sanitize. MakeUnique adds a numbered suffix until the path is free on disk and, when a
 * set is given, not already chosen in the same batch.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Capture.Workflow;

/// <summary>
/// PURE. 書き出すファイルの名前。命名テンプレートの記号を埋め、ファイル名に使えない文字を除き、
/// 同名のファイルがあれば「名前 (2)」のように避ける（上書きしない）。
/// </summary>
public static partial class ExportNaming
{
    /// <summary>テンプレートに入れる値。Sequence は {n} の連番。</summary>
    public sealed record Fields(DateTime CreatedLocal, int Sequence, string Title, string? App);

    /// <summary>{date} {time} {n} {n:000} {title} {app} を埋めた名前（拡張子なし）。知らない記号はそのまま残す。</summary>
    public static string Format(string template, Fields fields) =>
        Sanitize(Token().Replace(template, m => m.Groups[1].Value.ToLowerInvariant() switch
        {
            "date" => fields.CreatedLocal.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            "time" => fields.CreatedLocal.ToString("HHmmss", CultureInfo.InvariantCulture),
            "n" => fields.Sequence.ToString(m.Groups[2].Success ? m.Groups[2].Value : "0", CultureInfo.InvariantCulture),
            "title" => fields.Title,
            "app" => fields.App ?? "",
            _ => m.Value,
        }));

    /// <summary>Windows のファイル名に使えない文字を「_」にし、末尾の空白と「.」を除く。空なら「無題」。</summary>
    public static string Sanitize(string name)
    {
        // Control characters below 32 and the nine reserved characters each become '_', so the
        // length is unchanged; for example, "a:b?" becomes "a_b_".
        var chars = name.Select(c => c < 32 || "<>:\"/\\|?*".IndexOf(c) >= 0 ? '_' : c).ToArray();
        var s = new string(chars).Trim().TrimEnd('.', ' ');
        // After the 120-character cut, trailing dots and spaces exposed by the cut are trimmed
        // again.
        if (s.Length > 120) s = s.Substring(0, 120).TrimEnd('.', ' ');
        return s.Length == 0 ? "無題" : s;
    }

    /// <summary>
    /// まだないファイルの完全なパス。「名前.拡張子」がある（または reserved にある）時は「名前 (2).拡張子」…と進める。
    /// reserved を渡すと、選んだパスをそこに加える（まだ書いていない名前どうしの重なりを避ける）。
    /// </summary>
    public static string MakeUnique(string directory, string baseName, string extension, ISet<string>? reserved)
    {
        // The bare name counts as 1, so the first suffix is " (2)": if Report.png exists, the
        // result is Report (2).png. The loop ends only when a free path is found.
        for (var i = 1; ; i++)
        {
            var path = Path.Combine(directory, (i == 1 ? baseName : $"{baseName} ({i})") + extension);
            if (File.Exists(path) || Directory.Exists(path) || reserved?.Contains(path) == true) continue;
            reserved?.Add(path);
            return path;
        }
    }

    /// <summary>
    /// Group 1 is the token name and group 2 an optional 0/# format, so {n:000} with sequence 7
    /// gives 007; case is ignored here and lowercased in Format.
    /// </summary>
    [GeneratedRegex(@"\{(date|time|n|title|app)(?::([0#]+))?\}", RegexOptions.IgnoreCase)]
    private static partial Regex Token();
}
