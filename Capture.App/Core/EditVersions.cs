/*
 * Saves an edited capture as the next version and loads the picture an edit starts from. SaveAsync
 * flattens the annotations onto the source pixels and writes the image and edit record through the
 * version store off the calling thread. It then registers both in the library database, and rolls
 * the written files back if that registration does not happen. LoadForNewEdit prefers the recorded
 * original over the displayed file, so a new edit starts from the original pixels where one
 * exists.
 */
using Capture.App.UI;
using Capture.Data;
using Capture.Domain;
using Capture.Editing;
using Capture.Imaging;
using Capture.Storage;

namespace Capture.App.Core;

/// <summary>編集の保存と、編集の元になる画像の読み込み。</summary>
internal static class EditVersions
{
    /// <summary>その版が「編集して保存」できるか。</summary>
    public static bool CanSaveInPlace(CaptureRow row)
        => row.ImagePath is not null && row.RootId is not null && row.FileState == "ok";

    /// <summary>
    /// 編集を新版として保存する。
    /// 塗りをフラット化して書き、版として記録する。記録できなければ書いたファイルを戻す。
    /// </summary>
    public static async Task<EditSaveOutcome> SaveAsync(AppServices services, CaptureRow row, PixelBuffer original, EditDocument doc, string? note)
    {
        // Each early exit returns version 0 and no image; the caller tells the cause from the
        // failure value.
        if (!CanSaveInPlace(row))
            return new EditSaveOutcome(EditSaveFailure.NotInPlace, 0, null, null);
        if (!CaptureFileName.TryParse(row.FileName, out var captureName) || captureName is null)
            return new EditSaveOutcome(EditSaveFailure.BadFileName, 0, null, null);
        // The null fallback covers both a missing root and a failed read, so either one gives
        // NoRoot.
        var root = services.Library.Read(db => db.GetRoot(row.RootId!.Value), null);
        if (root is null) return new EditSaveOutcome(EditSaveFailure.NoRoot, 0, null, null);

        VersionSaveRequest? req = null;
        VersionSaveResult? saved = null;
        var dbWritten = false;
        PixelBuffer? image = null;
        // Example: a row at version 3 is saved as version 4, and 3 is passed along with it as the
        // prior version.
        var newVersion = row.CurrentVersion + 1;
        try
        {
            // The flattened bitmap is disposed as soon as its pixels have been copied into a
            // PixelBuffer.
            using (var bmp = AnnotationRenderer.Flatten(original, doc))
                image = ImageConvert.FromBitmap(bmp);
            var editBytes = EditDocumentJson.Serialize(doc);

            // Stored relative directories use '/', and the version store is given platform
            // separators instead.
            var rel = row.RelativeDirectory.Replace('/', Path.DirectorySeparatorChar);
            req = new VersionSaveRequest(new RootBinding(root.Path, root.LibraryId), root.IsProtected,
                rel, captureName, newVersion, image, editBytes, null);
            // File writing runs on the thread pool, and the rest of the method resumes after it.
            saved = await Task.Run(() => services.Versions.Save(req));

            var written = services.Library.Write(db =>
            {
                // 編集版は元の画像の内容に依存するので、画像と編集記録を同じ版として残す。
                db.RegisterVersion(new NewVersion(row.Cid, newVersion, row.CurrentVersion, services.Device.DeviceId, DateTimeOffset.Now,
                    root.RootId, rel, saved.ImageName.ToString(), saved.ImageSize, saved.ImageSha256, saved.ImageLastWriteUtc,
                    saved.VersionsRelativeDirectory, saved.EditName.ToString(), saved.EditSize, saved.EditSha256, saved.EditLastWriteUtc,
                    saved.PreviousMoved, image.Width, image.Height, note));
            });
            // Write returns false when the library is missing or read-only, or when it caught a
            // database error. Any other exception from the registration reaches the general catch
            // below, which also rolls back.
            if (!written)
            {
                // 版の記録が残らないなら、書いたファイルはどこからも指されない。
                var rollbackIssue = services.Versions.Rollback(req, saved);
                if (rollbackIssue is not null)
                    AppLog.Warn("edit", "保存の取り消しで戻せなかったもの: " + rollbackIssue);
                return new EditSaveOutcome(EditSaveFailure.DbFailed, 0, null, null);
            }
            // From here on the files belong to a recorded version, so the first catch keeps them.
            dbWritten = true;

            services.Thumbnails.Invalidate(row);
            return new EditSaveOutcome(EditSaveFailure.None, newVersion, image, null);
        }
        catch (Exception ex) when (dbWritten) // 記録まで済んでからの失敗は、書いたファイルは消さない（もう履歴の一部）
        {
            // Only the thumbnail invalidation can throw at this point, and the save still counts
            // as done.
            AppLog.Warn("edit", $"保存後の更新に失敗: {ex.GetType().Name} {ex.Message}");
            return new EditSaveOutcome(EditSaveFailure.None, newVersion, image, null);
        }
        catch (Exception ex)
        {
            AppLog.Error("edit", "保存に失敗しました", ex);
            // Nothing is rolled back here unless the version store returned a result; an exception
            // inside Save leaves saved null.
            if (req is not null && saved is not null)
            {
                var rollbackIssue = services.Versions.Rollback(req, saved);
                if (rollbackIssue is not null)
                    AppLog.Warn("edit", "保存の取り消しで戻せなかったもの: " + rollbackIssue);
            }
            return new EditSaveOutcome(EditSaveFailure.Error, 0, null, ex);
        }
    }

    /// <summary>
    /// 編集の元になる画像を読む。<b>原本があればそれを読む</b>。
    /// 原本がない版は表示中のファイルを読む。
    /// </summary>
    /// <returns>読めなければ null。</returns>
    public static (PixelBuffer Image, EditDocument Doc)? LoadForNewEdit(AppServices services, CaptureRow row)
    {
        // A failed read also yields null, and then the displayed file is used.
        var original = services.Library.Read(db => db.GetOriginal(row.Cid), null);
        var path = original?.FullPath ?? row.ImagePath;
        if (path is null || !File.Exists(path)) return null;
        PixelBuffer image;
        // A corrupt, unsupported or locked file counts as unreadable too.
        try { image = ImageConvert.Load(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or OutOfMemoryException) { return null; }
        // The original's SHA-256 as lowercase hex is passed to the new document. It is null when
        // the displayed file is edited.
        var hash = original is null ? null : Convert.ToHexString(original.Sha256).ToLowerInvariant();
        return (image, EditDocument.ForImage(row.Id.ToFileToken(), image.Width, image.Height, hash));
    }
}
