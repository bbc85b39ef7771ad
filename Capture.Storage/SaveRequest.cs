using Capture.Domain;
using Capture.Imaging;

namespace Capture.Storage;

/// <summary>1 つのルートへ保存するのに必要な識別情報。</summary>
public sealed record RootBinding(string Path, Guid LibraryId);

/// <summary>保存に共通する文脈（保存先ルート・端末コード・運用ディレクトリ・ファイルシステム）。</summary>
public sealed record SaveContext(
    RootBinding NormalRoot,
    RootBinding ProtectedRoot,
    string DeviceCode,
    AppPaths App,
    IPlatformFileSystem FileSystem);

/// <summary>保存先プロジェクトの参照（短縮コードとフォルダ名）。</summary>
public sealed record ProjectRef(string ShortCode, string FolderName)
{
    /// <summary>表示名と短縮コードからフォルダ名を組み立てて作る。</summary>
    public static ProjectRef Create(string displayName, string shortCode) =>
        new(shortCode, CaptureLayout.ProjectFolderName(displayName, shortCode));

    /// <summary>未分類の参照先。</summary>
    public static ProjectRef Unclassified { get; } =
        new("00000", "_未分類_00000");
}

/// <summary>
/// 素材保存の入力。
///
/// 保存先ルート・library.id は <see cref="SaveContext"/> へ集約し、
/// 要求ごとには持たない。
/// </summary>
public sealed record SaveRequest(
    PixelBuffer Image,
    CaptureKind Kind,
    ProjectRef Project,
    Classification Classification,
    DateTimeOffset CreatedAt,
    PngOptions? Png = null);

/// <summary>保存の所要時間。</summary>
public sealed record SaveTimings(
    TimeSpan EncodeAndWrite,
    TimeSpan Flush,
    TimeSpan Move,
    TimeSpan Total);
