/*
 * Builds, once at startup, the shared services that the forms receive: settings, device identity,
 * the two save roots, the library database, the saver, the version writer and the thumbnail cache.
 * Start prepares paths, logging and settings, then Initialize opens the database, resolves the
 * device before the roots and finally counts leftovers. A database that cannot be opened, or fails
 * later, is dropped to null and described in a startup notice, while capture and saving continue.
 * Settings changes go through UpdateSettings, which keeps the in-memory copy current even when
 * saving fails and then raises SettingsChanged.
 */
using System.IO;
using Capture.Data;
using Capture.Domain;
using Capture.Storage;
using Capture.Workflow;

namespace Capture.App.Core;

/// <summary>
/// 保存先ルートの情報。使えないときは Problem に理由を持つ。
/// </summary>
internal sealed record RootInfo(string Path, Guid LibraryId, long RootId, bool IsProtected, string? Problem);

/// <summary>
/// アプリ全体で使いまわすサービスの束。起動時に一度だけ組み立て、
/// 保存・一覧・編集の各フォームはこれを受け取る。
/// </summary>
internal sealed class AppServices : IDisposable
{
    AppSettings _settings;
    /// <summary>
    /// Passed to each SettingsStore.Update and refreshed from its StillProtecting, so an unreadable
    /// settings file left in place stays guarded across updates.
    /// </summary>
    bool _protectSettingsFile;
    public AppPaths Paths { get; }
    public IPlatformFileSystem FileSystem { get; }
    public DeviceIdentity Device { get; private set; } = null!;
    public LibraryService Library { get; private set; } = null!;
    public CaptureSaver Saver { get; private set; } = null!;
    public VersionWriter Versions { get; private set; } = null!;
    public RootInfo NormalRoot { get; private set; } = null!;
    public RootInfo ProtectedRoot { get; private set; } = null!;
    public Guid UnclassifiedProjectId { get; private set; }
    public ThumbnailCache Thumbnails { get; private set; } = null!;
    public List<string> StartupNotices { get; } = new();

    public string SettingsDirectory => Paths.Base;
    public string ThumbsDirectory => Path.Combine(Paths.Base, "thumbs");
    public string SnapshotsDirectory => Path.Combine(Paths.Base, "snapshots");

    public AppSettings Settings => _settings;

    /// <summary>設定が変わったときに通知する。</summary>
    public event EventHandler? SettingsChanged;

    /// <summary>設定を変えて保存する。保存できなくても、この回の変更は手元に反映する。</summary>
    public void UpdateSettings(Func<AppSettings, AppSettings> change)
    {
        try
        {
            var r = SettingsStore.Update(SettingsDirectory, _settings, change, _protectSettingsFile);
            _settings = r.Settings;
            _protectSettingsFile = r.StillProtecting;
            // The note is logged as Info when the settings were saved, and as Warn otherwise.
            if (r.Note is not null) (r.Saved ? (Action<string, string>)AppLog.Info : AppLog.Warn)("settings", r.Note);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 記録できないだけで、この回の変更は手元に反映する。
            _settings = change(_settings).Sanitize();
            AppLog.Error("settings", "設定を保存できませんでした", ex);
        }
        // Raised after both the saved and the unsaved path. Exception types other than these two
        // propagate and skip the event.
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    AppServices(AppPaths paths, AppSettings settings, IPlatformFileSystem fs)
    { Paths = paths; _settings = settings; FileSystem = fs; }

    public static AppServices Start()
    {
        var paths = AppPaths.Default();
        Directory.CreateDirectory(paths.Base);
        AppLog.Initialize(paths.Logs);

        var loaded = SettingsStore.Load(paths.Base);
        var fs = new WindowsFileSystem();
        var services = new AppServices(paths, loaded.Settings, fs);
        if (loaded.Notice is not null) services.StartupNotices.Add(loaded.Notice);
        // 読めなかった設定ファイルがそのまま残っていれば、それを守る。
        services._protectSettingsFile = loaded.FileLeftInPlace;

        // The properties marked null! are assigned only here, so the instance is not usable before
        // this call.
        services.Initialize();
        return services;
    }

    void Initialize()
    {
        var now = DateTimeOffset.Now;

        LibraryDb? db = null;
        string? dbProblem = null;
        // Keeps the first problem message, disposes the database and nulls the captured local, so
        // every later step sees no database.
        void GiveUpDb(Exception ex)
        {
            AppLog.Error("db", "ライブラリのDBを使えません", ex);
            dbProblem ??= "ライブラリのDBを使えません（撮影と保存は続けます。一覧には出ません）: " + ex.Message;
            db?.Dispose();
            db = null;
        }
        try
        {
            db = LibraryDb.Open(Paths.LibraryDb, SnapshotsDirectory);
            // A read-only database is kept for reading, but no device, project or root rows are
            // written. UnclassifiedProjectId therefore stays empty and root ids stay 0.
            if (db.IsReadOnly)
                dbProblem = "ライブラリのDBが新しい版のアプリで更新されているため、読み取り専用で開きました。";
            var v = db.GetSqliteInfo(); if (!v.HasFts5) AppLog.Warn("db", $"SQLite {v.Version} に FTS5 がありません（検索は部分一致のみ）");
        }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            AppLog.Error("db", "ライブラリのDBを開けませんでした", ex);
            dbProblem = "ライブラリのDBを開けませんでした（撮影と保存は続けます。一覧には出ません）: " + ex.Message;
            db?.Dispose();
            db = null;
        }

        // 機器の識別は、DB に記録済みのものがあればそれを使う。
        DeviceIdentity? existing = null;
        // TryGetSelfDevice returns a nullable value. When a device is already recorded, its id and
        // code are reused.
        try { if (db is not null && db.TryGetSelfDevice() is var self && self is not null) existing = new DeviceIdentity(self.Value.DeviceId, self.Value.DeviceCode); }
        catch (Microsoft.Data.Sqlite.SqliteException ex) { GiveUpDb(ex); }
        // Must run before SetupRoot, which initializes each root with Device.DeviceCode.
        Device = DeviceIdentity.Resolve(Paths, FileSystem, existing, out _, out var idNote);
        if (idNote is not null) AppLog.Warn("device", idNote);
        if (db is { IsReadOnly: false })
        {
            try { db.EnsureSelfDevice(Device.DeviceId, Device.DeviceCode, Environment.MachineName); UnclassifiedProjectId = db.EnsureUnclassifiedProject(now); }
            catch (Microsoft.Data.Sqlite.SqliteException ex) { GiveUpDb(ex); }
        }

        // The normal root comes from settings, or from the default when the setting is unset. The
        // protected root always uses its default path.
        NormalRoot = SetupRoot(Settings.NormalRootPath ?? DefaultRoots.Normal(), isProtected: false, db, now, GiveUpDb);
        ProtectedRoot = SetupRoot(DefaultRoots.Protected(), isProtected: true, db, now, GiveUpDb);
        // DB を使えなくなったときは、記録されていない id を持たない
        if (db is null && NormalRoot.RootId != 0) NormalRoot = NormalRoot with { RootId = 0 };
        if (db is null && ProtectedRoot.RootId != 0) ProtectedRoot = ProtectedRoot with { RootId = 0 };
        if (dbProblem is not null) StartupNotices.Add(dbProblem);

        // A root whose setup failed passes Guid.Empty as its library id.
        Saver = new CaptureSaver(new SaveContext(
            new RootBinding(NormalRoot.Path, NormalRoot.LibraryId),
            new RootBinding(ProtectedRoot.Path, ProtectedRoot.LibraryId),
            Device.DeviceCode, Paths, FileSystem));
        Versions = new VersionWriter(Paths, FileSystem);
        // db may be null here, and dbProblem travels with it.
        Library = new LibraryService(db, dbProblem);
        Thumbnails = new ThumbnailCache(ThumbsDirectory);

        ReportLeftovers();
    }

    /// <summary>
    /// Prepares the root folder and records it when the database is writable. A database error only
    /// drops the database, and the root is still returned with id 0. A setup failure returns an
    /// empty library id, id 0 and the message in Problem, and only the normal root's failure
    /// becomes a startup notice.
    /// </summary>
    RootInfo SetupRoot(string path, bool isProtected, LibraryDb? db, DateTimeOffset now, Action<Exception> giveUpDb)
    {
        try
        {
            var marker = RootSetup.Initialize(path, Device.DeviceCode, isProtected, Paths, FileSystem);
            long rootId = 0;
            if (db is { IsReadOnly: false })
            {
                try
                {
                    // 同期フォルダの中なら "onedrive" として記録する
                    string purpose = FileSystem.IsInsideSyncRoot(path) ? "onedrive" : "local";
                    rootId = db.EnsureRoot(marker.LibraryId, path, purpose, isProtected, now);
                }
                catch (Microsoft.Data.Sqlite.SqliteException ex) { giveUpDb(ex); }
            }
            return new RootInfo(path, marker.LibraryId, rootId, isProtected, null);
        }
        catch (Exception ex) when (ex is RootNotAllowedException or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // この保存先は使わない（撮影は止めない）。機密用でなければ起動時に知らせる。
            string why = (isProtected ? "機密用の" : "") + "保存先を使えません（撮影した画像は一時的に %LOCALAPPDATA%\\CaptureApp\\fallback に保存します）: " + ex.Message;
            AppLog.Warn("root", why);
            if (!isProtected) StartupNotices.Add(why);
            return new RootInfo(path, Guid.Empty, 0, isProtected, ex.Message);
        }
    }

    void ReportLeftovers()
    {
        try
        {
            var roots = new List<string> { Paths.Staging };
            foreach (var r in new[] { NormalRoot, ProtectedRoot })
            {
                var chk = RootSetup.Check(r.Path, r.IsProtected, Paths, FileSystem);
                if (chk.Allowed) roots.Add(chk.Staging.Directory);
            }
            // Distinct ignores case, so a root staging folder that matches the app staging folder
            // is scanned once. Leftovers still in use are not counted.
            int leftovers = roots.Distinct(StringComparer.OrdinalIgnoreCase)
                .SelectMany(d => StagingRecovery.Scan(d, _ => false)).Count(l => l.State != LeftoverState.InUse);
            // Fallback PNGs are counted in all subfolders and only logged, never shown as a
            // notice.
            int fallback = Directory.Exists(Paths.Fallback)
                ? Directory.EnumerateFiles(Paths.Fallback, "*.png", SearchOption.AllDirectories).Count() : 0;
            if (leftovers > 0)
                StartupNotices.Add($"前回、書き込みの途中で止まった画像が {leftovers} 件あります（自動では消していません）。");
            if (fallback > 0)
                AppLog.Info("startup", $"退避中の画像 {fallback} 件");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or RootNotAllowedException)
        {
            AppLog.Warn("startup", "起動時の点検に失敗: " + ex.Message);
        }
    }

    /// <summary>
    /// Chooses the protected root whenever the classification rules require it. Otherwise it
    /// returns the normal root, even if that root has a Problem.
    /// </summary>
    public RootInfo RootFor(Classification c)
        => Domain.ClassificationRules.RequiresProtectedRoot(c) ? ProtectedRoot : NormalRoot;

    public void Dispose()
    {
        // Only Library and Thumbnails are disposed here.
        Library?.Dispose();
        Thumbnails?.Dispose();
    }
}
