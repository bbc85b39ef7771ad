/*
 * Builds the folder names and relative paths for stored captures. ProjectFolderName turns a
 * display name and project code into a folder name, and RelativeDirectory puts that name under a
 * four-digit year and two-digit month. VersionsDirectory adds the versions folder below a project
 * folder.
 */
using System.Globalization;

namespace Capture.Domain;

/// <summary>フォルダ命名規則。</summary>
public static class CaptureLayout
{
    public const string VersionsDirName = ".versions";
    public const string SystemDirName = "_system";
    public const string RootMarkerFileName = ".capture-root.json";
    /// <summary>閲覧者が開始しプロジェクトコードが無いキャプチャの既定保存先。</summary>
    public const string UnclassifiedFolderName = "_未分類_00000";

    public const int MaxDisplayNameLength = 20;

    /// <summary>Shell32 ダイアログが対応する従来 MAX_PATH 上限。</summary>
    public const int ClassicMaxPath = 260;

    /// <summary>
    /// `表示名_プロジェクトコード` 形式のフォルダ名を返す。表示名は拒否文字・制御文字除去・20字丸め
    /// （書記素単位）・末尾の空白／ドット／全角空白を除去し、空になったら「無題」。
    /// </summary>
    public static string ProjectFolderName(string displayName, string projectCode)
    {
        // The reserved code skips both validation and the display name, so every unclassified
        // capture shares one folder name.
        if (projectCode == CrockfordCode.UnclassifiedProjectCode)
            return UnclassifiedFolderName;
        if (!CrockfordCode.IsValidProjectCode(projectCode))
            throw new ArgumentException($"プロジェクトコードが規則外です: {projectCode}", nameof(projectCode));

        var cleaned = new System.Text.StringBuilder(displayName.Length);
        foreach (var ch in displayName)
        {
            // Reserved path characters and control characters are dropped rather than replaced, so
            // "a:b" becomes "ab".
            if (Array.IndexOf(Forbidden, ch) >= 0 || char.IsControl(ch))
                continue;
            cleaned.Append(ch);
        }

        // Truncation counts text elements, so a surrogate pair or base-plus-combining sequence
        // counts as one of the 20 and is never split.
        var truncated = TakeTextElements(cleaned.ToString(), MaxDisplayNameLength);
        // Trimming happens after truncation, so a name cut just before a trailing space or dot
        // still loses that character.
        var trimmed = truncated.TrimEnd(' ', '.', '\u3000');
        // If nothing usable remains, the fallback name is used; for example, "..." trims to empty
        // and yields 無題_ plus the code.
        if (trimmed.Trim().Length == 0)
            trimmed = "無題";

        return trimmed + "_" + projectCode;
    }

    /// <summary>ボルトルートからの相対フォルダ `作成年/月/表示名_コード`（ローカル時刻）。</summary>
    public static string RelativeDirectory(DateTime createdLocal, string projectFolderName)
    {
        // Invariant, zero-padded formatting gives month 3 as "03", so folders sort in calendar
        // order.
        var year = createdLocal.Year.ToString("D4", CultureInfo.InvariantCulture);
        var month = createdLocal.Month.ToString("D2", CultureInfo.InvariantCulture);
        return Path.Combine(year, month, projectFolderName);
    }

    /// <summary>プロジェクトフォルダ直下の版格納庫。</summary>
    public static string VersionsDirectory(string projectDirectory) =>
        Path.Combine(projectDirectory, VersionsDirName);

    /// <summary>ドメイン層に Windows パス API を入れないため、長さ検査だけをここに置く。</summary>
    public static bool ExceedsClassicMaxPath(string fullPath) =>
        fullPath.Length >= ClassicMaxPath;

    // 表示名へ含めない予約パス文字。
    private static readonly char[] Forbidden = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];

    /// <summary>
    /// Enumerates from the start and stops after max elements; a shorter string comes back whole,
    /// and an empty one gives "".
    /// </summary>
    private static string TakeTextElements(string s, int max)
    {
        var enumerator = StringInfo.GetTextElementEnumerator(s);
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < max && enumerator.MoveNext(); i++)
            sb.Append(enumerator.GetTextElement());
        return sb.ToString();
    }
}
