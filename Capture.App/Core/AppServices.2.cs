using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Capture.App.Native;
using Capture.App.UI;
using Capture.Data;
using Capture.Domain;
using Capture.Editing;
using Capture.Imaging;
using Capture.Storage;
using Capture.Workflow;
using Microsoft.Data.Sqlite;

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
        if (!CanSaveInPlace(row))
            return new EditSaveOutcome(EditSaveFailure.NotInPlace, 0, null, null);
        if (!CaptureFileName.TryParse(row.FileName, out var captureName) || captureName is null)
            return new EditSaveOutcome(EditSaveFailure.BadFileName, 0, null, null);
        // A failed read also yields null and is reported as NoRoot.
        var root = services.Library.Read(db => db.GetRoot(row.RootId!.Value), null);
        if (root is null) return new EditSaveOutcome(EditSaveFailure.NoRoot, 0, null, null);

        VersionSaveRequest? req = null;
        VersionSaveResult? saved = null;
        var dbWritten = false;
        PixelBuffer? image = null;
        // The new version is always the current one plus one, e.g. 3 becomes 4, and it is recorded
        // with 3 as its predecessor.
        var newVersion = row.CurrentVersion + 1;
        try
        {
            using (var bmp = AnnotationRenderer.Flatten(original, doc))
                image = ImageConvert.FromBitmap(bmp);
            var editBytes = EditDocumentJson.Serialize(doc);

            var rel = row.RelativeDirectory.Replace('/', Path.DirectorySeparatorChar);
            req = new VersionSaveRequest(new RootBinding(root.Path, root.LibraryId), root.IsProtected,
                rel, captureName, newVersion, image, editBytes, null);
            // Encoding and file writes run off the calling thread. The database write after the
            // await runs on whatever context the caller captured.
            saved = await Task.Run(() => services.Versions.Save(req));

            // Write also returns false when the database is missing or read-only, which takes the
            // same rollback path.
            var written = services.Library.Write(db =>
            {
                // 編集版は元の画像の内容に依存するので、画像と編集記録を同じ版として残す。
                db.RegisterVersion(new NewVersion(row.Cid, newVersion, row.CurrentVersion, services.Device.DeviceId, DateTimeOffset.Now,
                    root.RootId, rel, saved.ImageName.ToString(), saved.ImageSize, saved.ImageSha256, saved.ImageLastWriteUtc,
                    saved.VersionsRelativeDirectory, saved.EditName.ToString(), saved.EditSize, saved.EditSha256, saved.EditLastWriteUtc,
                    saved.PreviousMoved, image.Width, image.Height, note));
            });
            if (!written)
            {
                // 版の記録が残らないなら、書いたファイルはどこからも指されない。
                var rollbackIssue = services.Versions.Rollback(req, saved);
                if (rollbackIssue is not null)
                    AppLog.Warn("edit", "保存の取り消しで戻せなかったもの: " + rollbackIssue);
                return new EditSaveOutcome(EditSaveFailure.DbFailed, 0, null, null);
            }
            dbWritten = true;

            services.Thumbnails.Invalidate(row);
            return new EditSaveOutcome(EditSaveFailure.None, newVersion, image, null);
        }
        catch (Exception ex) when (dbWritten) // 記録まで済んでからの失敗は、書いたファイルは消さない（もう履歴の一部）
        {
            AppLog.Warn("edit", $"保存後の更新に失敗: {ex.GetType().Name} {ex.Message}");
            return new EditSaveOutcome(EditSaveFailure.None, newVersion, image, null);
        }
        catch (Exception ex)
        {
            AppLog.Error("edit", "保存に失敗しました", ex);
            // Rollback runs only when the files were written; if Save itself threw, saved is null
            // and nothing from this call is undone here.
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
        var original = services.Library.Read(db => db.GetOriginal(row.Cid), null);
        // Without an original, the displayed file is used and the document gets no hash.
        var path = original?.FullPath ?? row.ImagePath;
        if (path is null || !File.Exists(path)) return null;
        PixelBuffer image;
        // A corrupt, unsupported or locked file counts as unreadable too.
        try { image = ImageConvert.Load(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or OutOfMemoryException) { return null; }
        var hash = original is null ? null : Convert.ToHexString(original.Sha256).ToLowerInvariant();
        return (image, EditDocument.ForImage(row.Id.ToFileToken(), image.Width, image.Height, hash));
    }
}

/// <summary>
/// ホットキー。WM_HOTKEY は登録したスレッドに届くので、見えないメッセージ窓で受ける。
/// </summary>
internal sealed class HotkeyManager : NativeWindow, IDisposable
{
    private readonly Dictionary<int, HotkeyAction> _ids = new();
    private int _nextId = 1;

    /// <summary>直近の登録の結果。</summary>
    public IReadOnlyList<HotkeyResult> Results { get; private set; } = Array.Empty<HotkeyResult>();

    /// <summary>
    /// Parent -3 is HWND_MESSAGE, which makes this a message-only window that is never shown.
    /// Mono's WinForms has no message-only windows (it throws on -3): there it is a top-level window never shown.
    /// </summary>
    public HotkeyManager() => CreateHandle(new CreateParams { Caption = "CaptureHotkeys", Parent = OperatingSystem.IsWindows() ? new IntPtr(-3) : IntPtr.Zero });

    public event Action<HotkeyAction>? Pressed;

    /// <summary>
    /// 登録し直す。allowFallback のとき、登録できなかった組は代わりの組を試す。
    /// </summary>
    public IReadOnlyList<HotkeyResult> Apply(IReadOnlyDictionary<HotkeyAction, HotkeyGesture> requested, bool allowFallback)
    {
        // Our own earlier registrations are cleared first, so they cannot make the same gestures
        // fail as already taken.
        UnregisterAll();
        Results = HotkeyPlanner.Plan(requested, (action, g) =>
        {
            // Ids keep increasing across calls and are never reused.
            var id = _nextId++;
            var ok = Win32.RegisterHotKey(Handle, id, (uint)g.Modifiers | 0x4000u /* MOD_NOREPEAT */, (uint)g.VirtualKey);
            if (ok) _ids[id] = action;
            else
            {
                var code = Marshal.GetLastPInvokeError();
                AppLog.Info("hotkey", $"{action} {g} を登録できませんでした（{code}{(code == 1409 ? "：他のアプリが使用中" : "")}）");
            }
            return ok;
        }, allowFallback);

        foreach (var r in Results)
            if (r.Outcome == HotkeyOutcome.Active)
                AppLog.Info("hotkey", $"{r.Action} = {r.Active}");
            else if (r.Outcome == HotkeyOutcome.TakenByOther)
                AppLog.Info("hotkey", $"{r.Action} = {r.Active}（{r.Requested} の代わり）");
        return Results;
    }

    /// <summary>その働きに実際に登録できた組（登録できなかったものは null）。</summary>
    public HotkeyGesture? ActiveFor(HotkeyAction action) => Results.FirstOrDefault(r => r.Action == action)?.Active;

    public void UnregisterAll()
    {
        foreach (var id in _ids.Keys) Win32.UnregisterHotKey(Handle, id);
        _ids.Clear();
    }

    protected override void WndProc(ref Message m)
    {
        // Hotkey messages with ids we did not register go to the default handling.
        if (m.Msg == 0x0312 /* WM_HOTKEY */ && _ids.TryGetValue((int)m.WParam, out var action))
            Pressed?.Invoke(action);
        else
            base.WndProc(ref m);
    }

    public void Dispose()
    {
        UnregisterAll();
        // Mono's WinForms throws InvalidCastException when it destroys a bare NativeWindow (it
        // looks for a control behind the handle); the window then goes with the process.
        try { DestroyHandle(); } catch (InvalidCastException) { }
    }
}

/// <summary>
/// 画像の変換。PixelBuffer の中身は <b>プリマルチ済み</b>で、
/// Format32bppPArgb とそのままやり取りする。
/// </summary>
internal static class ImageConvert
{
    public static Bitmap ToBitmap(PixelBuffer px)
    {
        var bmp = new Bitmap(px.Width, px.Height, PixelFormat.Format32bppPArgb);
        var data = bmp.LockBits(new Rectangle(0, 0, px.Width, px.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
        try
        {
            for (var y = 0; y < px.Height; y++)
                Marshal.Copy(px.Pixels, y * px.Stride, data.Scan0 + y * data.Stride, px.Width * 4);
        }
        finally { bmp.UnlockBits(data); }
        return bmp;
    }

    public static PixelBuffer FromBitmap(Bitmap bmp)
    {
        var px = PixelBuffer.Create(bmp.Width, bmp.Height);
        var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        try
        {
            for (var y = 0; y < px.Height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, px.Pixels, y * px.Stride, px.Width * 4);
        }
        finally { bmp.UnlockBits(data); }
        return px;
    }

    /// <summary>画像ファイルを PixelBuffer に読む。GDI+ が読めるものなら読める。</summary>
    public static PixelBuffer Load(string path)
    {
        // Reading the whole file into memory leaves the file unlocked, and it keeps the stream
        // alive for as long as GDI+ decodes from it.
        using var ms = new MemoryStream(File.ReadAllBytes(path));
        using var img = Image.FromStream(ms, useEmbeddedColorManagement: false, validateImageData: true);
        using var bmp = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy; // プリマルチ済みの値を二重に乗せない
            g.DrawImage(img, new Rectangle(0, 0, img.Width, img.Height), 0, 0, img.Width, img.Height, GraphicsUnit.Pixel);
        }
        return FromBitmap(bmp);
    }

    /// <summary>縮小（最大辺 maxSize）。拡大はしない。</summary>
    public static Bitmap Thumbnail(Image src, int maxSize)
    {
        // The scale is capped at 1 so images are never enlarged. For example, 4000x2000 with
        // maxSize 256 gives 0.064, which is 256x128.
        var scale = Math.Min(1.0, maxSize / (double)Math.Max(src.Width, src.Height));
        // The minimum of 1 stops a very thin image from rounding down to zero width or height,
        // which Bitmap rejects.
        var w = Math.Max(1, (int)Math.Round(src.Width * scale));
        var h = Math.Max(1, (int)Math.Round(src.Height * scale));
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            using var wrap = new ImageAttributes();
            // Mirrored wrapping keeps bicubic sampling at the edges from blending in transparent
            // pixels outside the source, which would darken the border.
            wrap.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
            g.DrawImage(src, new Rectangle(0, 0, w, h), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, wrap);
        }
        return bmp;
    }

    public static void SaveJpeg(Bitmap bmp, string path, int quality)
    {
        // First throws if no JPEG encoder is installed.
        var encoder = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var ep = new EncoderParameters(1);
        // Quality is clamped, so 10 becomes 30 and 120 becomes 100.
        ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Math.Clamp(quality, 30, 100));
        // JPEG に透過はないので白地で平らにする
        using var flat = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(flat))
        {
            g.Clear(System.Drawing.Color.White);
            g.DrawImage(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height), 0, 0, bmp.Width, bmp.Height, GraphicsUnit.Pixel);
        }
        flat.Save(path, encoder, ep);
    }
}

/// <summary>
/// ライブラリ DB への読み書き。呼び出しは一つずつ通し、書き込みの後は UI スレッドで変更を知らせる。
/// </summary>
internal sealed class LibraryService : IDisposable
{
    private readonly LibraryDb? _db;
    private readonly SynchronizationContext? _ui;
    private readonly object _gate = new();

    public LibraryService(LibraryDb? db, string? unavailableReason)
    {
        _db = db;
        UnavailableReason = unavailableReason;
        // The context is captured at construction, so the service must be created on the UI thread
        // for Changed to arrive there. Without a context, Changed is raised synchronously on the
        // writing thread.
        _ui = SynchronizationContext.Current;
    }

    public bool IsAvailable => _db is not null && !_db.IsReadOnly;

    public string? UnavailableReason { get; }

    public event EventHandler? Changed;

    public T Read<T>(Func<LibraryDb, T> f, T fallback)
    {
        // A read-only database is still readable here. Only a missing one returns the fallback.
        if (_db is null) return fallback;
        lock (_gate)
        {
            try
            {
                return f(_db);
            }
            catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
            {
                AppLog.Error("db", "読み取りに失敗しました", ex);
                return fallback;
            }
        }
    }

    /// <summary>読めなければ既定値（参照型なら null）。</summary>
    public T? Read<T>(Func<LibraryDb, T> f) => Read(f, default!);

    public bool Write(Action<LibraryDb> f, bool notify = true)
    {
        if (_db is null || _db.IsReadOnly) return false;
        lock (_gate)
        {
            try
            {
                f(_db);
            }
            catch (Exception ex) when (ex is SqliteException or InvalidOperationException or ArgumentException or DatabaseNewerThanAppException)
            {
                AppLog.Error("db", "書き込みに失敗しました", ex);
                return false;
            }
        }
        // Notification happens outside the lock and only after a successful write.
        if (notify) RaiseChanged();
        return true;
    }

    public T? WriteResult<T>(Func<LibraryDb, T> f, bool notify = true) where T : struct
    {
        T? result = null;
        // On failure this returns null, so a failed write is told apart from any real result.
        if (!Write(db => { result = f(db); }, notify)) return null;
        return result;
    }

    public void RaiseChanged()
    {
        if (_ui is not null)
        {
            _ui.Post(_ => Changed?.Invoke(this, EventArgs.Empty), null);
            return;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public string? Snapshot(string directory, string label)
    {
        if (_db is null) return null;
        lock (_gate)
            return LibraryDb.Snapshot(_db.Connection, directory, label);
    }

    public void Dispose()
    {
        // Disposal waits for any call that currently holds the lock.
        lock (_gate)
            _db?.Dispose();
    }
}
