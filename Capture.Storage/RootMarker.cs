/*
 * Reads and writes a small JSON marker in a root folder that records a library GUID, a format
 * version, the creating device code and whether the root is protected. TryRead returns null when
 * there is no marker. It throws InvalidDataException when the file is oversized, is not valid
 * JSON, has an empty id or has a version below 1. Create writes a new marker through
 * AtomicFile.CreateNew and then hides it. Both methods find the file through PathOf and share one
 * set of serializer options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Capture.Storage;

/// <summary>ルートフォルダの識別子。端末を跨ぐ台帳の突き合わせに使う。</summary>
/// <remarks>
/// 保存先では <c>.capture-root.json</c> という隠し属性ファイルとして置く。
/// </remarks>
public sealed record RootMarker(
    [property: JsonPropertyName("library_id")] Guid LibraryId,
    [property: JsonPropertyName("format_version")] int FormatVersion,
    [property: JsonPropertyName("created_by_device")] string CreatedByDevice,
    [property: JsonPropertyName("is_protected")] bool IsProtected)
{
    /// <summary>
    /// Create stamps new markers with this value, but TryRead only rejects versions below 1, so a
    /// marker with a higher version still loads.
    /// </summary>
    public const int CurrentFormatVersion = 1;

    /// <summary>読み込むファイルの最大サイズ（64 KiB）。GUID 1個と数値・文字列くらいしか入らない前提で十分大きくしてある。</summary>
    public const long MaxLength = 65536;

    public static string PathOf(string rootPath) =>
        Path.Combine(rootPath, ".capture-root.json");

    public static RootMarker? TryRead(string rootPath)
    {
        var path = PathOf(rootPath);
        var file = new FileInfo(path);
        if (!file.Exists)
        {
            return null;
        }
        // 巨大なファイルを置いて起動を止められないように、読み込む前に大きさを確かめる。
        if (file.Length > MaxLength)
        {
            throw new InvalidDataException($"ルート識別子が壊れています（大きすぎる: {file.Length:N0}バイト）: {path}");
        }
        RootMarker? marker;
        try
        {
            marker = JsonSerializer.Deserialize<RootMarker>(File.ReadAllText(path), Json);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("ルート識別子が壊れています: " + path, ex);
        }
        // Deserialize returns null for a JSON null literal, and a missing library_id or
        // format_version leaves Guid.Empty or 0, so all three cases count as corrupt.
        if (marker is null || marker.LibraryId == Guid.Empty || marker.FormatVersion < 1)
        {
            throw new InvalidDataException("ルート識別子が壊れています: " + path);
        }
        return marker;
    }

    internal static RootMarker Create(string rootPath, string deviceCode, bool isProtected, IPlatformFileSystem fs)
    {
        // Guid.CreateVersion7 gives a time-ordered id.
        var marker = new RootMarker(Guid.CreateVersion7(), CurrentFormatVersion, deviceCode, isProtected);
        var path = PathOf(rootPath);
        AtomicFile.CreateNew(path, JsonSerializer.SerializeToUtf8Bytes(marker, Json), fs);
        // The hidden attribute is set only after the bytes have been written.
        fs.SetHidden(path);
        return marker;
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
