/*
 * Builds, validates, prints and parses capture file names of the form
 * timestamp_kind_device_project_id[_vN].extension. Image names come from ForImage and are changed
 * with WithProject or WithVersion, and each of these calls Validate. ToEditDoc derives the
 * matching edit document name from an image name. ToString and TryParse act as inverses: TryParse
 * rejects any text that ToString would not print for the same values, such as an explicit _v1 or a
 * version with leading zeros, so each record has one spelling.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Capture.Domain;

/// <summary>
/// ファイル名の規則。<c>H:/Capture/</c> 以下には、画像とその編集文書の
/// 2ファイルだけを置く。
/// </summary>
public sealed partial record CaptureFileName(
    DateTime CreatedLocal,
    CaptureKind Kind,
    string DeviceCode,
    string ProjectCode,
    CaptureId Id,
    int Version,
    string Extension,
    FileRole Role)
{
    /// <summary>
    /// Edit documents take this compound extension in place of the image one. TryParse uses it to
    /// tell the two roles apart, and Validate exempts it from the image extension rule, which
    /// forbids the dot.
    /// </summary>
    public const string EditDocExtension = "edit.json";

    public static CaptureFileName ForImage(
        DateTime createdLocal, CaptureKind kind, string deviceCode, string projectCode,
        CaptureId id, int version = 1, string extension = "png")
    {
        // Sub-second parts are dropped and the extension is lowercased first, so "PNG" becomes
        // "png" and the stored time matches what parsing the printed name gives back.
        var name = new CaptureFileName(
            Truncate(createdLocal), kind, deviceCode, projectCode, id, version,
            extension.ToLowerInvariant(), FileRole.Image);
        name.Validate();
        return name;
    }

    /// <summary>画像に対応する編集文書のファイル名</summary>
    public CaptureFileName ToEditDoc() =>
        this with { Extension = EditDocExtension, Role = FileRole.EditDoc };

    /// <summary>プロジェクトコードを変更する。プロジェクト上書きが記録を組む際に使う</summary>
    public CaptureFileName WithProject(string projectCode)
    {
        var renamed = this with { ProjectCode = projectCode };
        renamed.Validate();
        return renamed;
    }

    public CaptureFileName WithVersion(int version)
    {
        var renamed = this with { Version = version };
        renamed.Validate();
        return renamed;
    }

    public override string ToString()
    {
        // Version 1 has no suffix; from 2 on it is appended, so version 3 prints as _v3 just
        // before the extension.
        string version = Version >= 2
            ? string.Create(CultureInfo.InvariantCulture, $"_v{Version}")
            : string.Empty;
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{CreatedLocal:yyyyMMdd-HHmmss}_{Kind.ToCode()}_{DeviceCode}_{ProjectCode}_{Id.ToFileToken()}{version}.{Extension}");
    }

    /// <summary>
    /// Device codes are four and project codes five uppercase letters or digits, the id is 32
    /// lowercase hex digits and the version at most six digits; the edit document extension is
    /// tried before the 1–5 character image one.
    /// </summary>
    [GeneratedRegex(
        @"^(?<t>\d{8}-\d{6})_(?<k>[A-Z]{3})_(?<d>[0-9A-Z]{4})_(?<p>[0-9A-Z]{5})_(?<id>[0-9a-f]{32})(?:_v(?<v>\d{1,6}))?\.(?<e>edit\.json|[a-z0-9]{1,5})$",
        RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();

    [GeneratedRegex(@"^[a-z0-9]{1,5}$", RegexOptions.CultureInvariant)]
    private static partial Regex ImageExtension();

    public static bool TryParse(string fileName, out CaptureFileName? result)
    {
        result = null;
        Match match = Pattern().Match(fileName);
        if (!match.Success) return false;

        if (!DateTime.TryParseExact(
                match.Groups["t"].Value, "yyyyMMdd-HHmmss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime created))
        {
            return false;
        }
        if (!CaptureKindCodes.TryParse(match.Groups["k"].Value, out CaptureKind kind)) return false;

        string deviceCode = match.Groups["d"].Value;
        string projectCode = match.Groups["p"].Value;

        if (!CrockfordCode.IsValidDeviceCode(deviceCode)) return false;
        if (!CrockfordCode.IsValidProjectCode(projectCode)) return false;

        if (!CaptureId.TryParseFileToken(match.Groups["id"].Value, out CaptureId id)) return false;

        int version = 1;
        if (match.Groups["v"].Success)
        {
            // NumberStyles.None admits digits only, and six digits always fit in an int.
            if (!int.TryParse(match.Groups["v"].Value, NumberStyles.None,
                    CultureInfo.InvariantCulture, out version)) return false;
            // Both _v0 and _v1 are rejected because ToString never prints a suffix for versions
            // below 2.
            if (version < 2) return false;            // _v1 は付けない
            // A leading zero, as in _v02, would parse as 2 but print as _v2, so it is rejected to
            // keep one spelling per name.
            if (match.Groups["v"].Value[0] == '0') return false;
        }

        string extension = match.Groups["e"].Value;
        FileRole role = extension == EditDocExtension ? FileRole.EditDoc : FileRole.Image;
        result = new CaptureFileName(
            created, kind, deviceCode, projectCode, id, version, extension, role);
        return true;
    }

    private void Validate()
    {
        if (!CrockfordCode.IsValidDeviceCode(DeviceCode))
            throw new ArgumentException($"端末コードが規則外です: {DeviceCode}");
        if (!CrockfordCode.IsValidProjectCode(ProjectCode))
            throw new ArgumentException($"プロジェクトコードが規則外です: {ProjectCode}");
        if (Version < 1)
            throw new ArgumentOutOfRangeException(nameof(Version), "版は1以上です。");
        if (Role == FileRole.Image && !ImageExtension().IsMatch(Extension))
            throw new ArgumentException($"拡張子は英小文字と数字だけです: {Extension}");
    }

    /// <summary>
    /// Rebuilds from components to drop ticks below one second while keeping the DateTimeKind; the
    /// name format holds whole seconds only.
    /// </summary>
    private static DateTime Truncate(DateTime t) =>
        new(t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second, t.Kind);
}
