/*
 * Wraps one optional library database behind a single lock, so reads, writes, snapshots and
 * disposal never overlap, and turns the database errors it recognizes into logged fallbacks. A
 * successful write raises Changed, posted to the synchronization context captured when the service
 * was built. Without a database every read returns its fallback and every write returns false.
 */
using Capture.Data;
using Microsoft.Data.Sqlite;

namespace Capture.App.Core;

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
        // Captured once here, so Changed handlers run on the UI thread only if the service was
        // created on it.
        _ui = SynchronizationContext.Current;
    }

    /// <summary>
    /// A read-only database still serves Read but refuses Write.
    /// </summary>
    public bool IsAvailable => _db is not null && !_db.IsReadOnly;

    public string? UnavailableReason { get; }

    public event EventHandler? Changed;

    public T Read<T>(Func<LibraryDb, T> f, T fallback)
    {
        if (_db is null) return fallback;
        lock (_gate)
        {
            // Only SQLite and invalid-operation errors are swallowed; any other exception from f
            // reaches the caller.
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
        // Raised outside the lock, and skipped when notify is false.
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
        // Posting is asynchronous, so handlers run later on the UI thread, after this call has
        // returned. With no captured context they run at once on the calling thread.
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
        // Held under the lock so that no read or write runs during the snapshot.
        lock (_gate)
            return LibraryDb.Snapshot(_db.Connection, directory, label);
    }

    public void Dispose()
    {
        // The lock makes disposal wait for a Read or Write already in progress.
        lock (_gate)
            _db?.Dispose();
    }
}
