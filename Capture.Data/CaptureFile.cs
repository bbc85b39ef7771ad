namespace Capture.Data;

/// <summary>The result of adding a new capture file version.</summary>
/// <param name="RootId">The root the version file lives under (a capture may have versions in more than one root).</param>
public sealed record CaptureFile(
    long Fid,
    int VersionNo,
    string Role,
    long RootId,
    string RootPath,
    string RelativeDirectory,
    string FileName,
    long Size,
    byte[] Sha256)
{
    /// <summary>Absolute path of the file — <c>Path.Combine(RootPath, RelativeDirectory, FileName)</c>.</summary>
    public string FullPath =>
        Path.Combine(RootPath, RelativeDirectory.Replace('/', Path.DirectorySeparatorChar), FileName);
}
