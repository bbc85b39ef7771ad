using System.Data;
using System.Globalization;
using System.Text;
using Capture.Domain;
using Microsoft.Data.Sqlite;

namespace Capture.Data;

// Library.db は、WAL モードの SQLite。
// 版が古ければ退避スナップショットを取ってから 1 版ずつ上げる（版 0＝新規作成のときは取らない）。
// 版が上がっているのを見た（DB が先に新しくなっていた）ときは、ファイルを読み取り専用で開き、
// 書き込む操作を止める。アプリは自分より版の高い DB を黙って直さない。
public sealed partial class LibraryDb : IDisposable
{
    /// <summary>SQLite の最低版。tokenize='trigram' と contentless_delete=1 に要る。</summary>
    public static readonly Version MinimumSqlite = new(3, 43, 0);

    private readonly SqliteConnection _conn;

    private LibraryDb(SqliteConnection conn, bool isReadOnly) { _conn = conn; IsReadOnly = isReadOnly; }

    public bool IsReadOnly { get; }

    /// <summary>
    /// Exposes the same connection the class's own transactions run on.
    /// </summary>
    public SqliteConnection Connection => _conn;

    /// <summary>
    /// DB を開く。無ければ新規作成、版が古ければ退避してから上げ、新しすぎたら読み取り専用で開く。
    /// </summary>
    public static LibraryDb Open(string path, string snapshotDirectory)
        => Open(path, snapshotDirectory, Schema.Steps, 2);

    /// <summary>版上げの手順と、この DB が実装している版を差し替えられる形の Open（試験で使う）。</summary>
    internal static LibraryDb Open(string path, string snapshotDirectory,
        IReadOnlyList<string> steps, int currentVersion)
    {
        // GetFullPath resolves a bare file name against the current directory, so GetDirectoryName
        // returns a folder to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // ReadWriteCreate creates a missing file. A new file has user_version 0, which leads to a
        // full migration without a snapshot.
        var csb = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,   // 試験でファイルを差し替えても古い接続が残らないように
        };
        var conn = new SqliteConnection(csb.ToString());
        try
        {
            conn.Open();
            Exec(conn, "PRAGMA journal_mode=WAL;");
            Exec(conn, "PRAGMA synchronous=FULL;");
            Exec(conn, "PRAGMA foreign_keys=ON;");
            Exec(conn, "PRAGMA busy_timeout=5000;");

            int version = UserVersion(conn);
            if (version > currentVersion)
            {
                // 新しすぎる DB を黙って古い実装で上げると壊す。読み取り専用で開く。
                conn.Dispose();
                var ro = new SqliteConnection(new SqliteConnectionStringBuilder
                {
                    DataSource = path,
                    Mode = SqliteOpenMode.ReadOnly,
                    Pooling = false,
                }.ToString());
                ro.Open();
                return new LibraryDb(ro, isReadOnly: true);
            }

            if (version < currentVersion)
            {
                // 上げる前に退避する（版が 0＝新規作成のときは作らない）。
                if (version > 0)
                    Snapshot(conn, snapshotDirectory, $"before-v{currentVersion}");
                // steps is indexed by the version being upgraded from. From 0 to 2, steps[0] and
                // steps[1] run with no snapshot. From 1, a snapshot labelled before-v2 is taken
                // and then steps[1] runs.
                for (int v = version; v < currentVersion; v++)
                {
                    // 1版ごとに移行・版上げ・検査を1かたまりで行う。途中で落ちてもその版のトランザクション
                    // は戻るので、次回の起動が同じ手順から再開する。
                    using var tx = conn.BeginTransaction();
                    Exec(conn, steps[v], tx);
                    // user_version is set inside the step's transaction, so it commits or rolls
                    // back together with the schema change.
                    Exec(conn, $"PRAGMA user_version={v + 1};", tx);
                    // integrity_check returns a single "ok" when the file passes. Any other text
                    // rolls back this step and becomes the exception message.
                    var check = Scalar(conn, "PRAGMA integrity_check;", tx) as string;
                    if (check != "ok")
                    {
                        tx.Rollback();
                        throw new InvalidOperationException($"版{v + 1}への移行後の検査で失敗しました: {check}");
                    }
                    tx.Commit();
                }
            }
            return new LibraryDb(conn, isReadOnly: false);
        }
        catch
        {
            // Any failure during open or migration disposes the connection before the exception is
            // rethrown.
            conn.Dispose();
            throw;
        }
    }

    public int Version => UserVersion(_conn);

    // ---------- 接続確認（接続のたび） ----------

    public SqliteInfo GetSqliteInfo()
    {
        // The probe creates and drops an FTS5 table in the temp schema, so the library file is not
        // changed.
        var v = (string)Scalar(_conn, "SELECT sqlite_version();")!;
        // trigram トークナイザと contentless_delete が使えるかは、実際に仮想テーブルを作って確かめる。
        // 版の数だけでは分からない。
        bool trigram;
        try
        {
            Exec(_conn, "CREATE VIRTUAL TABLE temp.fts5_probe USING fts5(x, tokenize='trigram', content='', contentless_delete=1);" +
                        " DROP TABLE temp.fts5_probe;");
            trigram = true;
        }
        catch (SqliteException) { trigram = false; }

        // 読めない版は 0.0 として扱い、最低版に届かないことにする。
        if (!System.Version.TryParse(v, out var parsed)) parsed = new Version(0, 0);

        // For example, "3.45.1" parses to 3.45.1, which reaches MinimumSqlite. The result carries
        // the raw text, the probe result and that comparison.
        return new SqliteInfo(v, trigram, parsed >= MinimumSqlite);
    }

    // ---------- スナップショット（版上げの直前） ----------

    public static string Snapshot(SqliteConnection conn, string directory, string label)
        => Snapshot(conn, directory, label, DateTime.UtcNow);

    /// <summary>
    /// VACUUM INTO で 1 ファイルに書き出し、quick_check で確かめてから日時入りの名前に移す。
    /// 同名のファイルがあれば番号を足して避ける。
    /// </summary>
    internal static string Snapshot(SqliteConnection conn, string directory, string label, DateTime utcNow)
    {
        // VACUUM INTO writes a full compacted copy to a hidden, randomly named temp file first.
        // Only a copy that passes quick_check gets its final name.
        Directory.CreateDirectory(directory);
        var temp = Path.Combine(directory, $".snapshot-{Guid.NewGuid():N}.tmp");
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "VACUUM INTO $f;";
            cmd.Parameters.AddWithValue("$f", temp);
            cmd.ExecuteNonQuery();
        }
        try
        {
            // 書き出したコピーが壊れていないことを、別の接続で開いて確かめる。
            using (var check = new SqliteConnection("Data Source=" + temp + ";Mode=ReadOnly;Pooling=False"))
            {
                check.Open();
                var result = Scalar(check, "PRAGMA quick_check;") as string;
                if (result != "ok")
                    throw new InvalidOperationException("スナップショットの検査で失敗しました: " + result);
            }
            // The stem is the UTC time to milliseconds plus the label, for example
            // library-…-before-v2.
            var stem = $"library-{utcNow:yyyyMMdd-HHmmss-fff}-{label}";
            // Tries stem.db, then stem-1.db, stem-2.db, and so on. Move with overwrite false
            // throws IOException if a target appears after the check, and the loop then tries the
            // next name. Other IOExceptions go to the outer catch.
            for (int i = 0;; i++)
            {
                var final = Path.Combine(directory, i == 0 ? stem + ".db" : $"{stem}-{i}.db");
                if (File.Exists(final)) continue;
                try
                {
                    File.Move(temp, final, overwrite: false);
                    return final;
                }
                catch (IOException) when (File.Exists(final))
                {
                    // 見たあとで別の呼び出しがそこに置いた
                }
            }
        }
        catch
        {
            // Errors while deleting the temp file are ignored, so the original exception is the
            // one that propagates.
            try { File.Delete(temp); } catch (IOException) { }
            throw;
        }
    }

    // ---------- この端末（devices の self） ----------

    public void EnsureSelfDevice(Guid deviceId, string deviceCode, string name)
    {
        // Leaves at most one device marked is_self in normal use. A previous self row is unmarked,
        // and its replaced_by is set to this id only when still NULL.
        ThrowIfReadOnly();
        using var tx = _conn.BeginTransaction();

        // 自分ではない端末が self になっていれば外し、置き換えた先として自分を記録する。
        using var clear = _conn.CreateCommand();
        clear.Transaction = tx;
        clear.CommandText = "UPDATE devices SET is_self = 0, replaced_by = COALESCE(replaced_by, $id)"
                          + " WHERE is_self = 1 AND device_id <> $id;";
        clear.Parameters.AddWithValue("$id", deviceId.ToByteArray(bigEndian: true));
        clear.ExecuteNonQuery();

        using var cmd = _conn.CreateCommand();
        cmd.Transaction = tx;
        // The upsert keeps an existing row for this device_id and refreshes its code and name
        // while marking it self.
        cmd.CommandText = "INSERT INTO devices(device_id, device_code, name, is_self) VALUES ($id, $code, $name, 1)"
                        + " ON CONFLICT(device_id) DO UPDATE SET device_code = excluded.device_code, name = excluded.name, is_self = 1;";
        cmd.Parameters.AddWithValue("$id", deviceId.ToByteArray(bigEndian: true));
        cmd.Parameters.AddWithValue("$code", deviceCode);
        cmd.Parameters.AddWithValue("$name", name);
        cmd.ExecuteNonQuery();
        tx.Commit();
    }

    /// <summary>
    /// Returns null when no device is marked self. The id is read from big-endian bytes.
    /// </summary>
    public (Guid DeviceId, string DeviceCode)? TryGetSelfDevice()
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT device_id, device_code FROM devices WHERE is_self = 1;";
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return (Compat.GuidFromBigEndian((byte[])r[0]), r.GetString(1));
    }

    /// <summary>未分類プロジェクト。無ければ作る。</summary>
    public Guid EnsureUnclassifiedProject(DateTimeOffset now)
    {
        // Finds the project by the fixed unclassified short code and returns its id if it exists.
        // Otherwise it inserts one with a version-7 Guid made from now. The lookup and insert run
        // without a transaction.
        ThrowIfReadOnly();
        using (var find = _conn.CreateCommand())
        {
            find.CommandText = "SELECT project_id FROM projects WHERE short_code = $c;";
            find.Parameters.AddWithValue("$c", CrockfordCode.UnclassifiedProjectCode);
            if (find.ExecuteScalar() is byte[] b)
                return Compat.GuidFromBigEndian(b);
        }

        var id = Guid.CreateVersion7(now);
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "INSERT INTO projects(project_id, short_code, name, folder_name, created_utc, updated_utc)"
                        + " VALUES ($id, $c, '未分類', $f, $t, $t);";
        cmd.Parameters.AddWithValue("$id", id.ToByteArray(bigEndian: true));
        cmd.Parameters.AddWithValue("$c", CrockfordCode.UnclassifiedProjectCode);
        cmd.Parameters.AddWithValue("$f", CaptureLayout.UnclassifiedFolderName);
        cmd.Parameters.AddWithValue("$t", now.ToUnixTimeMilliseconds());
        cmd.ExecuteNonQuery();
        return id;
    }

    /// <summary>
    /// The upsert is keyed on library_id. For an existing root only path and last_seen_utc change,
    /// while kind and is_protected keep their first values. root_id is returned in both cases.
    /// </summary>
    public long EnsureRoot(Guid libraryId, string path, string kind, bool isProtected, DateTimeOffset now)
    {
        ThrowIfReadOnly();
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "INSERT INTO roots(library_id, path, kind, is_protected, last_seen_utc)"
                        + " VALUES ($l, $p, $k, $prot, $t)"
                        + " ON CONFLICT(library_id) DO UPDATE SET path = excluded.path, last_seen_utc = excluded.last_seen_utc;"
                        + " SELECT root_id FROM roots WHERE library_id = $l;";
        cmd.Parameters.AddWithValue("$l", libraryId.ToByteArray(bigEndian: true));
        cmd.Parameters.AddWithValue("$p", path);
        cmd.Parameters.AddWithValue("$k", kind);
        cmd.Parameters.AddWithValue("$prot", isProtected ? 1 : 0);
        cmd.Parameters.AddWithValue("$t", now.ToUnixTimeMilliseconds());
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 登録 1 行（captures・files・versions・change_log を 1 トランザクションで）。縮小フォールバックの
    /// 記録も同じ経路を通す。
    /// </summary>
    public long Register(RegisterCapture r)
    {
        // In one transaction: the captures row, then the dirs and files rows when a file exists,
        // then version 1 and the 'create' log entry, then Reindex. The returned cid is the new
        // captures rowid.
        ThrowIfReadOnly();
        using var tx = _conn.BeginTransaction();
        long t = r.CreatedAt.ToUnixTimeMilliseconds();
        byte[] devBytes = r.DeviceId.ToByteArray(bigEndian: true);

        long cid;
        using (var cmd = _conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText =
@"INSERT INTO captures(capture_id, created_utc, tz_offset_min, updated_utc, type, origin_device_id, project_id,
                     classification, width, height, file_state, capture_meta, title, source_app, source_title, dpi_scale)
VALUES ($id, $t, $tz, $t, $type, $dev, $proj, $cls, $w, $h, $state, $meta, $title, $app, $src, $dpi);
SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$id", r.Id.ToBytes());
            cmd.Parameters.AddWithValue("$t", t);
            cmd.Parameters.AddWithValue("$tz", (int)r.CreatedAt.Offset.TotalMinutes);
            cmd.Parameters.AddWithValue("$type", CaptureKindCodes.ToCode(r.Kind));
            cmd.Parameters.AddWithValue("$dev", devBytes);
            cmd.Parameters.AddWithValue("$proj", r.ProjectId.ToByteArray(bigEndian: true));
            cmd.Parameters.AddWithValue("$cls", (int)r.Classification);
            cmd.Parameters.AddWithValue("$w", r.Width);
            cmd.Parameters.AddWithValue("$h", r.Height);
            // Only 'ok' rows are picked by FilesToVerify, so fallback captures are never
            // hash-checked.
            cmd.Parameters.AddWithValue("$state", r.IsFallback ? "fallback" : "ok");
            cmd.Parameters.AddWithValue("$meta", (object?)r.CaptureMetaJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$title", (object?)r.Title ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$app", (object?)r.SourceApp ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$src", (object?)r.SourceTitle ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$dpi", r.DpiScale ?? (object)DBNull.Value);
            cid = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        // フォールバックは本体ファイル・保全 hash を持たない。
        long? fileId = null;
        // Fallback captures get no dirs or files row, and their version 1 row has a NULL
        // image_fid.
        if (!r.IsFallback)
        {
            long dirId;
            using (var dirCmd = _conn.CreateCommand())
            {
                dirCmd.Transaction = tx;
                dirCmd.CommandText =
@"INSERT INTO dirs(root_id, rel_path) VALUES ($r, $p) ON CONFLICT(root_id, rel_path) DO NOTHING;
SELECT dir_id FROM dirs WHERE root_id = $r AND rel_path = $p;";
                dirCmd.Parameters.AddWithValue("$r", r.RootId);
                dirCmd.Parameters.AddWithValue("$p", r.RelativeDirectory.Replace('\\', '/'));
                dirId = Convert.ToInt64(dirCmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
            using var cmd = _conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText =
@"INSERT INTO files(cid, version_no, role, root_id, dir_id, file_name, size, mtime_utc, sha256, verified_utc)
VALUES ($cid, 1, 'image', $r, $d, $n, $s, $mt, $h, $now);
SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$cid", cid);
            cmd.Parameters.AddWithValue("$r", r.RootId);
            cmd.Parameters.AddWithValue("$d", dirId);
            // For a capture that is not a fallback, FileName and Sha256 are expected to be set.
            cmd.Parameters.AddWithValue("$n", r.FileName!);
            cmd.Parameters.AddWithValue("$s", r.Size);
            cmd.Parameters.AddWithValue("$h", r.Sha256!);
            // A missing last-write time is stored as NULL. Otherwise ToUnixMs treats the value as
            // UTC.
            cmd.Parameters.AddWithValue("$mt", r.FileLastWriteUtc is { } mtime ? ToUnixMs(mtime) : DBNull.Value);
            cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            fileId = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        // 版 1 と、作成の変更記録を同じトランザクションで残す。
        using (var cmd = _conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText =
@"INSERT INTO versions(cid, version_no, parent_version, image_fid, created_utc, device_id)
VALUES ($cid, 1, NULL, $fid, $t, $dev);
INSERT INTO change_log(entity, entity_id, op, fields, created_utc, device_id)
VALUES ('capture', $id, 'create', NULL, $t, $dev);";
            cmd.Parameters.AddWithValue("$cid", cid);
            cmd.Parameters.AddWithValue("$fid", fileId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$t", t);
            cmd.Parameters.AddWithValue("$dev", devBytes);
            cmd.Parameters.AddWithValue("$id", r.Id.ToBytes());
            cmd.ExecuteNonQuery();
        }

        // Reindex runs before the commit, so the capture is searchable as soon as it is visible.
        Reindex(cid, tx);
        tx.Commit();
        return cid;
    }

    /// <summary>SQLite の DateTime 相当 Unix ミリ秒。</summary>
    public static long ToUnixMs(DateTime utc)
        => new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    /// <summary>
    /// Counts every captures row, trashed ones included, unlike GetStats.
    /// </summary>
    public long CountCaptures()
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT count(*) FROM captures;";
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A read-only connection skips the checkpoint. A failed checkpoint is ignored so the
    /// connection is still disposed.
    /// </summary>
    public void Dispose()
    {
        // 終了時に WAL を本体へ戻しておく（Library.db は前回終了時の姿で残る）。
        if (!IsReadOnly) { try { Exec(_conn, "PRAGMA wal_checkpoint(TRUNCATE);"); } catch (SqliteException) { } }
        _conn.Dispose();
    }

    private void ThrowIfReadOnly()
    {
        // Reports the file's current user_version together with 2, the version this code
        // implements.
        if (IsReadOnly) throw new DatabaseNewerThanAppException(Version, 2);
    }

    /// <summary>
    /// user_version is read as an integer and is 0 for a file with no schema yet.
    /// </summary>
    private static int UserVersion(SqliteConnection c)
        => Convert.ToInt32(Scalar(c, "PRAGMA user_version;"), CultureInfo.InvariantCulture);

    /// <summary>
    /// Runs SQL with no result on the given transaction, or outside one when tx is null.
    /// </summary>
    private static void Exec(SqliteConnection c, string sql, SqliteTransaction? tx = null)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the first column of the first row, or null when there is none.
    /// </summary>
    private static object? Scalar(SqliteConnection c, string sql, SqliteTransaction? tx = null)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }
}
