using Capture.Domain;
using Capture.Imaging;

namespace Capture.Storage;

/// <summary>版の保存結果。Capture.Data の NewVersion へそのまま渡す。</summary>
public sealed record VersionSaveResult(
    CaptureFileName ImageName, long ImageSize, byte[] ImageSha256, DateTime ImageLastWriteUtc,
    string VersionsRelativeDirectory,
    CaptureFileName EditName, long EditSize, byte[] EditSha256, DateTime EditLastWriteUtc,
    bool PreviousMoved);

/// <summary>
/// 編集した画像を版 N+1 として書く。画像はプロジェクトフォルダへ、編集文書と前の版の画像はその .versions へ。
/// CaptureSaver と同じく作業用フォルダで書き切ってから、上書きせずに移す。
/// </summary>
public sealed class VersionWriter(AppPaths paths, IPlatformFileSystem fs)
{
    public VersionSaveResult Save(VersionSaveRequest request)
    {
        var root = request.Root.Path;
        var check = RootSetup.Check(root, request.IsProtected, paths, fs);
        if (!check.Allowed) throw new RootNotAllowedException(check.Reason!);
        if (RootMarker.TryRead(root)?.LibraryId != request.Root.LibraryId)
            throw new RootNotAllowedException("保存先が設定時と別のフォルダ・媒体です（library_id が違う）: " + root);
        var staging = check.Staging!.Directory;
        fs.CreateOwnerOnlyDirectory(staging);

        var dir = Path.Combine(root, request.RelativeDirectory);
        var versionsRel = CaptureLayout.VersionsDirectory(request.RelativeDirectory);
        var versionsDir = Path.Combine(root, versionsRel);
        Directory.CreateDirectory(versionsDir);

        var imageName = request.CurrentImage.WithVersion(request.NewVersion);
        var editName = imageName.ToEditDoc();
        var image = Path.Combine(dir, imageName.ToString());
        var edit = Path.Combine(versionsDir, editName.ToString());
        var previous = Path.Combine(dir, request.CurrentImage.ToString());
        var written = new List<string>();
        try
        {
            var (imageSize, imageSha) = Place(staging, image, s => PngEncoder.Encode(request.Image, s, request.Png));
            written.Add(image);
            var (editSize, editSha) = Place(staging, edit, s => s.Write(request.EditDocJson, 0, request.EditDocJson.Length));
            written.Add(edit);
            // 前の版の画像がプロジェクトフォルダにあれば版フォルダへ移す（フォルダには最新の画像を置く）
            bool moved = File.Exists(previous);
            if (moved) fs.MoveNoReplace(previous, Path.Combine(versionsDir, request.CurrentImage.ToString()));
            return new VersionSaveResult(imageName, imageSize, imageSha, File.GetLastWriteTimeUtc(image), versionsRel,
                editName, editSize, editSha, File.GetLastWriteTimeUtc(edit), moved);
        }
        catch
        {
            foreach (var path in written) TryDelete(path);
            throw;
        }
    }

    /// <summary>Save が置いたファイルを戻す。戻せなかったものを返す（すべて戻せたら null）。</summary>
    public string? Rollback(VersionSaveRequest request, VersionSaveResult saved)
    {
        var dir = Path.Combine(request.Root.Path, request.RelativeDirectory);
        var versionsDir = Path.Combine(request.Root.Path, saved.VersionsRelativeDirectory);
        var previous = request.CurrentImage.ToString();
        var problems = new List<string>();
        void Undo(string name, Action action)
        {
            try { action(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { problems.Add($"{name}（{ex.Message}）"); }
        }
        if (saved.PreviousMoved)
            Undo(previous, () => fs.MoveNoReplace(Path.Combine(versionsDir, previous), Path.Combine(dir, previous)));
        Undo(saved.ImageName.ToString(), () => File.Delete(Path.Combine(dir, saved.ImageName.ToString())));
        Undo(saved.EditName.ToString(), () => File.Delete(Path.Combine(versionsDir, saved.EditName.ToString())));
        return problems.Count == 0 ? null : string.Join("、", problems);
    }

    /// <summary>作業用に .partial で書いて flush し、最終名へ上書きせずに移す。</summary>
    private (long Size, byte[] Sha256) Place(string staging, string final, Action<Stream> write)
    {
        var temp = Path.Combine(staging, Path.GetFileName(final) + CaptureSaver.PartialSuffix);
        try
        {
            byte[] sha;
            long size;
            using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16))
            {
                using (var hashing = new HashingWriteStream(file, true))
                {
                    write(hashing);
                    sha = hashing.GetHashAndClose();
                    size = hashing.BytesWritten;
                }
                fs.FlushToDisk(file);
            }
            fs.MoveNoReplace(temp, final);
            return (size, sha);
        }
        catch { TryDelete(temp); throw; }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
