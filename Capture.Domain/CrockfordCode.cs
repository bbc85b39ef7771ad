/*
 * Creates and checks fixed-length codes drawn only from the 32-character Alphabet: four characters
 * for devices and five for projects.
 */
using System.Security.Cryptography;

namespace Capture.Domain;

/// <summary>
/// Crockford Base32（大文字・I L O U 除外の 32 字、意味なし番号）によるコード生成／検証。
/// </summary>
public static partial class CrockfordCode
{
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    public const int DeviceCodeLength = 4;
    public const int ProjectCodeLength = 5;
    /// <summary>閲覧者開始のキャプチャの既定プロジェクト。</summary>
    public const string UnclassifiedProjectCode = "00000";

    public static string NewDeviceCode() => Generate(DeviceCodeLength, null);

    /// <summary>
    /// Project generation passes the reserved unclassified code to Generate, while device
    /// generation passes null.
    /// </summary>
    public static string NewProjectCode() => Generate(ProjectCodeLength, UnclassifiedProjectCode);

    /// <summary>
    /// A code is valid only when it is non-null, has exactly the given length, and uses only
    /// Alphabet characters; the match is case-sensitive, so lowercase fails.
    /// </summary>
    public static bool IsValid(string? code, int length) =>
        code is not null
        && code.Length == length
        && code.All(ch => Alphabet.IndexOf(ch) >= 0);

    public static bool IsValidDeviceCode(string? code) => IsValid(code, DeviceCodeLength);

    public static bool IsValidProjectCode(string? code) => IsValid(code, ProjectCodeLength);
}
