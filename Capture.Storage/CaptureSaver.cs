/*
 * Saves one capture image as a PNG under a root chosen by the request's classification, or under
 * the application's fallback folder when that root cannot be used. Save builds the id, file name
 * and relative directory once and asks CheckRoot whether the root is usable. On success it writes
 * through the staging directory returned by the root check. Otherwise, or when writing under the
 * root throws a root-type error, the same name is written under the fallback folder through the
 * app staging directory. WriteAndMove does the encoding, hashing, flushing and no-replace move,
 * and returns the result with its timings.
 */
namespace Capture.Storage;

using Capture.Domain;
using Capture.Imaging;

/// <summary>保存の本体。保存先が使えない時はフォールバック先へ倒す。</summary>
public sealed class CaptureSaver
{
    private readonly SaveContext _ctx;

    public CaptureSaver(SaveContext context) => _ctx = context;

    public SaveResult Save(SaveRequest request)
    {
        // Started before any checks, so the reported total covers the root check, any failed first
        // attempt and the fallback write.
        var total = System.Diagnostics.Stopwatch.StartNew();

        var id = CaptureId.New(request.CreatedAt);
        var fileName = CaptureFileName.ForImage(
            request.CreatedAt.ToLocalTime().DateTime, request.Kind, _ctx.DeviceCode, request.Project.ShortCode, id);
        var rel = CaptureLayout.RelativeDirectory(request.CreatedAt.ToLocalTime().DateTime, request.Project.FolderName);

        // 保護を要するかは分類で決まる
        bool protectedTake = ClassificationRules.RequiresProtectedRoot(request.Classification);
        var binding = protectedTake ? _ctx.ProtectedRoot : _ctx.NormalRoot;

        // staging is non-null only when every root check passed. Otherwise problem holds the
        // reason, which is later reported as the fallback reason.
        string? problem = CheckRoot(binding, protectedTake, out var staging);
        if (staging is not null)
        {
            try
            {
                var dir = Path.Combine(binding.Path, rel);
                // 保存先フォルダを先に作り、作業用フォルダを用意する
                Directory.CreateDirectory(dir);
                PrepareStaging(staging.Directory, binding.Path);
                // An IOException, UnauthorizedAccessException or RootNotAllowedException thrown
                // here, including one from the write or the move itself, is caught below and sends
                // the save to the fallback under the same file name.
                return WriteAndMove(request, id, fileName, binding.Path, rel, staging.Directory, dir, false, null, total);
            }
            catch (Exception ex) when (IsRootProblem(ex)) { problem = ex.Message; }
        }

        // フォールバック先
        string fallbackRoot = protectedTake
            ? Path.Combine(_ctx.App.Fallback, ProtectedFallbackDirName)
            : _ctx.App.Fallback;
        // For a protected take this becomes Fallback/protected/rel, so protected captures stay
        // apart from normal ones inside the fallback folder.
        var fallbackDir = Path.Combine(fallbackRoot, rel);
        // 保護種別に応じたフォルダまで作る
        Directory.CreateDirectory(fallbackDir);
        _ctx.FileSystem.CreateOwnerOnlyDirectory(_ctx.App.Staging);
        // binding.Path is still reported as the root, with isFallback true and the problem text as
        // the reason.
        return WriteAndMove(request, id, fileName, binding.Path, rel, _ctx.App.Staging, fallbackDir, true, problem, total);
    }

    private static bool IsRootProblem(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or RootNotAllowedException;

    public const string PartialSuffix = ".partial";
    public const string ProtectedFallbackDirName = "protected";

    /// <summary>
    /// Returns null only when RootSetup allows the path and the root's marker exists, matches the
    /// configured library id and carries the same protected flag. Every other outcome returns a
    /// message, including an unreadable marker through its InvalidDataException message.
    /// </summary>
    private string? CheckRoot(RootBinding binding, bool isProtected, out StagingDecision? staging)
    {
        staging = null;
        try
        {
            var check = RootSetup.Check(binding.Path, isProtected, _ctx.App, _ctx.FileSystem);
            if (!check.Allowed) return check.Reason;

            RootMarker? marker;
            try { marker = RootMarker.TryRead(binding.Path); }
            catch (InvalidDataException ex) { return ex.Message; }

            if (marker is null) return "保存先が見つかりません（ルート識別子なし。媒体が外れている可能性）: " + binding.Path;
            if (marker.LibraryId != binding.LibraryId)
                return "保存先が設定時と別のフォルダ・媒体です（library_id が違う）: " + binding.Path;
            if (marker.IsProtected != isProtected)
                return "保存先の種類（通常／保護）が設定と違います: " + binding.Path;

            staging = check.Staging;
            return null;
        }
        catch (Exception ex) when (IsRootProblem(ex)) { return ex.Message; }
    }

    private void PrepareStaging(string stagingDir, string root)
    {
        _ctx.FileSystem.CreateOwnerOnlyDirectory(stagingDir);
        // Example: with root /r and staging /r/_system/tmp, the prefix /r/_system/ matches and
        // /r/_system is hidden. A staging directory /r/_systemx does not match, because a
        // separator is appended before the case-insensitive prefix test.
        var sys = Path.Combine(root, "_system");
        // 作業用が _system 配下にある時だけ _system に隠し属性
        if (stagingDir.StartsWith(sys + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            _ctx.FileSystem.SetHidden(sys);
    }

    private SaveResult WriteAndMove(SaveRequest request, CaptureId id, CaptureFileName fileName,
        string root, string rel, string stagingDir, string targetDir, bool isFallback, string? fallbackReason, System.Diagnostics.Stopwatch total)
    {
        // 手順: 作業用へ書く→ flush。最終名では書かない（書き切るまで壊れた正規画像になる）
        var name = fileName.ToString();
        // The .partial file is opened with CreateNew, so a leftover temp file of the same name
        // makes the write fail rather than be overwritten.
        var temp = Path.Combine(stagingDir, name + PartialSuffix);
        var final = Path.Combine(targetDir, name);

        var sw = System.Diagnostics.Stopwatch.StartNew();
        byte[] sha; long size; TimeSpan encode, flush, move;
        try
        {
            using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16))
            {
                using (var hashing = new HashingWriteStream(fs, true))
                {
                    PngEncoder.Encode(request.Image, hashing, request.Png);
                    // The hash and the byte count come from the wrapping stream, so they describe
                    // exactly the bytes the encoder wrote.
                    sha = hashing.GetHashAndClose();
                    size = hashing.BytesWritten;
                }
                encode = sw.Elapsed; sw.Restart();
                // FlushToDisk runs before the move, so the final name appears only after the data
                // has been flushed.
                _ctx.FileSystem.FlushToDisk(fs);
                flush = sw.Elapsed;
            }
        }
        catch { TryDelete(temp); throw; }

        sw.Restart();
        // On any failure the temp file is removed as a best effort and the exception is rethrown
        // unchanged, so Save can still decide whether to fall back.
        try { _ctx.FileSystem.MoveNoReplace(temp, final); }
        catch { TryDelete(temp); throw; }
        move = sw.Elapsed;

        // Read back from the moved file, so the result carries the timestamp the file system
        // recorded.
        var lastWrite = File.GetLastWriteTimeUtc(final);

        total.Stop();
        return new SaveResult(id, fileName, final, root, rel, sha, size, lastWrite,
            isFallback, fallbackReason, new SaveTimings(encode, flush, move, total.Elapsed));
    }

    private static void TryDelete(string path)
    {
        // Only IO and access errors are swallowed here, so a failed cleanup never replaces the
        // exception that is being rethrown.
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
