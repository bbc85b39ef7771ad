/*
 * Masks profile folders in log text by case-insensitive replacement, trying the longest path
 * first.
 */
namespace Capture.App.Core;

/// <summary>
/// ログに残す文字列から、利用者のフォルダ（長い名と 8.3 形式の短い名）を %USERPROFILE% に置き換える。
/// </summary>
internal sealed class ProfileMask
{
    /// <summary>
    /// Trailing slashes are trimmed, so a folder given as "C:\Users\a\" still masks "C:\Users\a"
    /// wherever any separator follows it.
    /// </summary>
    readonly string[] _paths;

    /// <param name="paths">隠すフォルダ。null と空は無視する。</param>
    public ProfileMask(IEnumerable<string?> paths)
        // 長いものから置き換えるので、一方が他方を含んでいても残りが出ない。
        => _paths = [.. paths.Select(p => p?.TrimEnd('\\', '/')).OfType<string>().Where(p => p.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(p => p.Length)];

    /// <summary>大文字小文字を区別せずに置き換える。</summary>
    public string Apply(string text)
    {
        // Example: with "C:\Users\a" and "C:\Users\a.b" both listed, the longer one is replaced
        // first. Otherwise "C:\Users\a.b" would come out as "%USERPROFILE%.b".
        foreach (var p in _paths) text = text.Replace(p, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        return text;
    }
}
