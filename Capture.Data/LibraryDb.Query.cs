/*
 * Reads and changes capture rows in the SQLite library for the list view. Query builds a filtered,
 * paged SELECT on the shared RowSelect join, and Get and ReadRows turn reader rows into records.
 * Each write method calls ThrowIfReadOnly, opens a transaction on the shared connection, sets it
 * on every command it runs, and commits once at the end, so a throw before Commit keeps none of
 * its rows. Most writes append to change_log through LogChange. Those that touch title, tags or
 * OCR rebuild the capture's full-text row through Reindex inside the same transaction.
 */
using System.Data;
using System.Globalization;
using System.Text;
using Capture.Domain;
using Microsoft.Data.Sqlite;

namespace Capture.Data;

// ドロワー（一覧）の読み出しと操作。
public sealed partial class LibraryDb
{
    // 本体ファイルの行が無くても行が出るのは、縮小フォールバックの行（本体ファイルを持たない）も
    // 一覧に入るからである。
    private const string RowSelect =
@"SELECT c.cid, c.capture_id, c.created_utc, c.tz_offset_min, c.type, c.title, c.description, c.source_app, c.source_title,
       c.width, c.height, c.dpi_scale, c.is_starred, c.current_version, c.file_state, c.classification, c.capture_meta,
       p.project_id, p.name, c.deleted_utc, f.root_id, r.path, d.rel_path, f.file_name, coalesce(f.size, 0)
FROM captures c
JOIN projects p ON p.project_id = c.project_id
LEFT JOIN files f ON f.cid = c.cid AND f.version_no = c.current_version AND f.role = 'image'
LEFT JOIN dirs d ON d.dir_id = f.dir_id
LEFT JOIN roots r ON r.root_id = f.root_id";

    /// <summary>
    /// Builds one SELECT from RowSelect by adding one AND clause for each filter that is set, and
    /// binds every value as a named parameter. Scope picks live or trashed rows, and Starred
    /// narrows the live set. For example, two Kinds with NewestFirst and no other filter gives
    /// WHERE c.deleted_utc IS NULL AND c.type IN ($k0,$k1) ORDER BY c.created_utc DESC, c.cid DESC
    /// LIMIT $limit OFFSET $offset.
    /// </summary>
    public IReadOnlyList<CaptureRow> Query(LibraryQuery q)
    {
        // The command is created before the text because each filter adds its parameters while the
        // SQL is still being built.
        using var cmd = _conn.CreateCommand();
        var sb = new StringBuilder(RowSelect);
        // A WHERE clause is always emitted, so every later filter can start with AND.
        sb.Append(q.Scope == LibraryScope.Trash ? " WHERE c.deleted_utc IS NOT NULL" : " WHERE c.deleted_utc IS NULL");
        if (q.Scope == LibraryScope.Starred) sb.Append(" AND c.is_starred = 1");

        // A null or empty Kinds list adds no type filter. Each kind is compared by the code
        // CaptureKindCodes.ToCode gives for it.
        if (q.Kinds is { Count: > 0 } kinds)
        {
            sb.Append(" AND c.type IN (");
            for (int i = 0; i < kinds.Count; i++)
            {
                if (i > 0) sb.Append(',');
                // Parameter names follow the index, so three kinds give IN ($k0,$k1,$k2), and each
                // name is bound in the same pass.
                sb.Append("$k").Append(i);
                cmd.Parameters.AddWithValue("$k" + i, CaptureKindCodes.ToCode(kinds[i]));
            }
            sb.Append(')');
        }
        if (q.EditedOnly == true) sb.Append(" AND c.current_version > 1");   // 編集したものだけ
        if (q.From is { } from)
        {
            // From is inclusive and To is exclusive, and both are compared as Unix milliseconds.
            // Adjacent ranges such as [a, b) and [b, c) therefore share no row.
            sb.Append(" AND c.created_utc >= $from");
            cmd.Parameters.AddWithValue("$from", from.ToUnixTimeMilliseconds());
        }
        if (q.To is { } to)
        {
            sb.Append(" AND c.created_utc < $to");
            cmd.Parameters.AddWithValue("$to", to.ToUnixTimeMilliseconds());
        }
        if (q.ProjectId is { } pid)
        {
            sb.Append(" AND c.project_id = $pid");
            // Project ids are stored as big-endian Guid bytes, so the same byte order must be used
            // here for the comparison to match.
            cmd.Parameters.AddWithValue("$pid", pid.ToByteArray(bigEndian: true));
        }
        // A tag that is only whitespace adds no filter. The match uses name_norm with
        // NormalizeTag, so "Foo " and "foo" find the same tag.
        if (!string.IsNullOrWhiteSpace(q.Tag))
        {
            sb.Append(" AND EXISTS (SELECT 1 FROM capture_tags ct JOIN tags t ON t.tag_id = ct.tag_id"
                      + " WHERE ct.cid = c.cid AND t.name_norm = $tag)");
            cmd.Parameters.AddWithValue("$tag", NormalizeTag(q.Tag));
        }
        if (!string.IsNullOrEmpty(q.FtsMatch))
        {
            // body は Reindex で NFKC 正規化して入れてある。
            sb.Append(" AND c.cid IN (SELECT rowid FROM capture_fts WHERE capture_fts MATCH $fts)");
            // The string is bound unchanged as the FTS5 MATCH expression. An empty string adds no
            // filter. capture_fts rowids are cids because Reindex writes them that way.
            cmd.Parameters.AddWithValue("$fts", q.FtsMatch);
        }
        // Each pattern adds its own AND group, so every pattern must match somewhere. A match can
        // be in title, description, source app, source title, any tag name, or the OCR text of the
        // capture's highest OCR version. Patterns are bound as given, so any % wildcards and
        // backslash escapes must already be in them.
        for (int i = 0; i < q.LikePatterns.Count; i++)
        {
            // Names run $l0, $l1, and so on. One parameter serves all five LIKE tests of its
            // group.
            var p = "$l" + i;
            sb.Append($" AND (c.title LIKE {p} ESCAPE '\\' OR c.description LIKE {p} ESCAPE '\\'"
                      + $" OR c.source_app LIKE {p} ESCAPE '\\' OR c.source_title LIKE {p} ESCAPE '\\'"
                      + $" OR EXISTS (SELECT 1 FROM capture_tags ct JOIN tags t ON t.tag_id = ct.tag_id"
                      + $" WHERE ct.cid = c.cid AND t.name LIKE {p} ESCAPE '\\')"
                      + $" OR EXISTS (SELECT 1 FROM ocr o WHERE o.cid = c.cid AND o.text LIKE {p} ESCAPE '\\'"
                      + $" AND o.version_no = (SELECT max(o2.version_no) FROM ocr o2 WHERE o2.cid = c.cid)))");
            cmd.Parameters.AddWithValue(p, q.LikePatterns[i]);
        }
        // ゴミ箱は捨てた順（新しいものから）に並べる
        sb.Append(q.Scope == LibraryScope.Trash ? " ORDER BY c.deleted_utc DESC, c.cid DESC"
                  : q.NewestFirst ? " ORDER BY c.created_utc DESC, c.cid DESC"
                  : " ORDER BY c.created_utc ASC, c.cid ASC");
        // cid is the second sort key in every ordering. Rows with equal timestamps then keep a
        // fixed order, so OFFSET paging neither repeats nor skips them.
        sb.Append(" LIMIT $limit OFFSET $offset;");
        // Limit is clamped to 1..100000, so 0 or a negative value still returns one row. A
        // negative Offset becomes 0.
        cmd.Parameters.AddWithValue("$limit", Math.Clamp(q.Limit, 1, 100_000));
        cmd.Parameters.AddWithValue("$offset", Math.Max(0, q.Offset));
        cmd.CommandText = sb.ToString();

        return ReadRows(cmd);
    }

    /// <summary>
    /// Returns null when no roots row has this id. is_protected is read as true for any nonzero
    /// value.
    /// </summary>
    public RootRecord? GetRoot(long rootId)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT root_id, library_id, path, is_protected FROM roots WHERE root_id = $id;";
        cmd.Parameters.AddWithValue("$id", rootId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return new RootRecord(r.GetInt64(0), Compat.GuidFromBigEndian((byte[])r[1]), r.GetString(2), r.GetInt64(3) != 0);
    }

    /// <summary>選択行（プロジェクト変更・削除の対象）。</summary>
    public CaptureRow? Get(long cid)
    {
        using var cmd = _conn.CreateCommand();
        // Trashed rows are not filtered out here, unlike Query, so a capture in the trash can
        // still be fetched. When nothing matches, the result is null.
        cmd.CommandText = RowSelect + " WHERE c.cid = $cid;";
        cmd.Parameters.AddWithValue("$cid", cid);
        return ReadRows(cmd).FirstOrDefault();
    }

    /// <summary>
    /// Looks up by the capture_id bytes from CaptureId.ToBytes instead of the local cid, and it
    /// includes trashed rows too.
    /// </summary>
    public CaptureRow? Get(CaptureId id)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = RowSelect + " WHERE c.capture_id = $id;";
        cmd.Parameters.AddWithValue("$id", id.ToBytes());
        return ReadRows(cmd).FirstOrDefault();
    }

    /// <summary>
    /// Column ordinals here follow the SELECT list in RowSelect one to one, so a change to either
    /// needs the same change in the other. Root, directory and file columns come from LEFT JOINs
    /// and read as null for rows without an image file. Size is coalesced to 0 in SQL, so ordinal
    /// 24 is never NULL.
    /// </summary>
    private static List<CaptureRow> ReadRows(SqliteCommand cmd)
    {
        var list = new List<CaptureRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // created_utc holds UTC milliseconds and tz_offset_min holds the offset at capture
            // time. For example, 0 with 540 gives 1970-01-01 09:00 +09:00, the same instant shown
            // in local time.
            var createdAt = DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(2))
                                          .ToOffset(TimeSpan.FromMinutes(r.GetInt32(3)));
            CaptureKindCodes.TryParse(r.GetString(4), out var kind);
            list.Add(new CaptureRow(
                Cid: r.GetInt64(0),
                Id: CaptureId.FromBytes((byte[])r[1]),
                CreatedAt: createdAt,
                Kind: kind,
                Title: Str(r, 5), Description: Str(r, 6), SourceApp: Str(r, 7), SourceTitle: Str(r, 8),
                Width: r.IsDBNull(9) ? 0 : r.GetInt32(9),
                Height: r.IsDBNull(10) ? 0 : r.GetInt32(10),
                DpiScale: r.IsDBNull(11) ? (double?)null : r.GetDouble(11),
                IsStarred: r.GetInt64(12) != 0,
                CurrentVersion: r.GetInt32(13),
                FileState: r.GetString(14),
                Classification: (Classification)r.GetInt32(15),
                CaptureMetaJson: Str(r, 16),
                ProjectId: Compat.GuidFromBigEndian((byte[])r[17]),
                ProjectName: r.GetString(18),
                DeletedAt: r.IsDBNull(19) ? (DateTimeOffset?)null : DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(19)),
                RootId: r.IsDBNull(20) ? (long?)null : r.GetInt64(20),
                RootPath: Str(r, 21), RelativeDirectory: Str(r, 22), FileName: Str(r, 23),
                Size: r.GetInt64(24)));
        }
        return list;
    }

    /// <summary>
    /// Maps SQL NULL to null and reads every other value as a string.
    /// </summary>
    private static string? Str(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    // ---------- ステータスバー ----------

    public LibraryStats GetStats()
    {
        // One row with three subqueries: live captures, the summed size of all files rows, and
        // trashed captures. The size includes older versions and files of trashed captures.
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT"
            + " (SELECT count(*) FROM captures WHERE deleted_utc IS NULL),"
            + " (SELECT coalesce(sum(size), 0) FROM files),"
            + " (SELECT count(*) FROM captures WHERE deleted_utc IS NOT NULL);";
        using var r = cmd.ExecuteReader();
        // A SELECT of aggregate subqueries with no FROM always yields exactly one row, so the
        // result of Read is not checked.
        r.Read();
        return new LibraryStats(r.GetInt32(0), r.GetInt64(1), r.GetInt32(2));
    }

    // ---------- ファイルとハッシュ照合（整合性） ----------

    /// <summary>キャプチャのファイルすべて（各版の画像と編集データ）。</summary>
    public IReadOnlyList<CaptureFile> GetFiles(long cid)
    {
        // Inner joins return a file only together with its dirs and roots rows. Sorting by version
        // and then role puts 'edit_doc' before 'image' within a version.
        using var cmd = _conn.CreateCommand();
        cmd.CommandText =
@"SELECT f.fid, f.version_no, f.role, f.root_id, r.path, d.rel_path, f.file_name, f.size, f.sha256
FROM files f JOIN dirs d ON d.dir_id = f.dir_id JOIN roots r ON r.root_id = f.root_id
WHERE f.cid = $cid ORDER BY f.version_no, f.role;";
        cmd.Parameters.AddWithValue("$cid", cid);
        var list = new List<CaptureFile>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new CaptureFile(r.GetInt64(0), r.GetInt32(1), r.GetString(2), r.GetInt64(3),
                                     r.GetString(4), r.GetString(5), r.GetString(6), r.GetInt64(7), (byte[])r[8]));
        return list;
    }

    /// <summary>照合の対象。最も長く照合していないものから。</summary>
    public IReadOnlyList<CaptureFile> FilesToVerify(int limit)
    {
        // Only files of live captures whose file_state is 'ok' are picked. A NULL verified_utc
        // sorts as 0, so files never verified come first, then the oldest verified, with fid
        // breaking ties.
        using var cmd = _conn.CreateCommand();
        cmd.CommandText =
@"SELECT f.fid, f.version_no, f.role, f.root_id, r.path, d.rel_path, f.file_name, f.size, f.sha256
FROM files f JOIN dirs d ON d.dir_id = f.dir_id JOIN roots r ON r.root_id = f.root_id JOIN captures c ON c.cid = f.cid
WHERE c.deleted_utc IS NULL AND c.file_state = 'ok'
ORDER BY coalesce(f.verified_utc, 0), f.fid
LIMIT $n;";
        // The limit is clamped to 1..100000, the same range Query uses.
        cmd.Parameters.AddWithValue("$n", Math.Clamp(limit, 1, 100_000));
        var list = new List<CaptureFile>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new CaptureFile(r.GetInt64(0), r.GetInt32(1), r.GetString(2), r.GetInt64(3),
                                     r.GetString(4), r.GetString(5), r.GetString(6), r.GetInt64(7), (byte[])r[8]));
        return list;
    }

    /// <summary>
    /// Writes exactly one integrity_log row per call and, on a match, also moves verified_utc
    /// forward. Both happen in one transaction. The target is text such as "fid:42".
    /// </summary>
    public void RecordVerification(long fid, string outcome, string? detail, DateTimeOffset now)
    {
        ThrowIfReadOnly();
        using var tx = _conn.BeginTransaction();
        // 照合の結果は integrity_log に残し、一致したときだけ照合日時を進める。
        using (var cmd = _conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText =
@"INSERT INTO integrity_log(kind, target, result, created_utc) VALUES ('file_verify', $t, $r, $now);";
            cmd.Parameters.AddWithValue("$t", "fid:" + fid);
            // With a detail, the result reads "outcome: detail". Without one, it is the outcome
            // alone.
            cmd.Parameters.AddWithValue("$r", detail is null ? outcome : outcome + ": " + detail);
            cmd.Parameters.AddWithValue("$now", now.ToUnixTimeMilliseconds());
            cmd.ExecuteNonQuery();
        }
        // Only the exact string "match" moves verified_utc, so any other outcome keeps the file
        // near the front of FilesToVerify.
        if (outcome == "match")
            using (var cmd = _conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE files SET verified_utc = $now WHERE fid = $f;";
                cmd.Parameters.AddWithValue("$now", now.ToUnixTimeMilliseconds());
                cmd.Parameters.AddWithValue("$f", fid);
                cmd.ExecuteNonQuery();
            }
        tx.Commit();
    }

    // ---------- 状態変更。各操作で change_log に積む ----------

    public void SetStarred(IReadOnlyCollection<long> cids, bool starred, DateTimeOffset now)
        => UpdateEach(cids, "UPDATE captures SET is_starred = $v, updated_utc = $t, meta_rev = meta_rev + 1 WHERE cid = $cid;",
            starred ? 1 : 0, now, "star", reindex: false);

    /// <summary>
    /// A null or whitespace-only title is stored as NULL, and any other title is trimmed. reindex
    /// is true because the title is part of the full-text body.
    /// </summary>
    public void SetTitle(long cid, string? title, DateTimeOffset now)
        => UpdateEach(new[] { cid }, "UPDATE captures SET title = $v, updated_utc = $t, meta_rev = meta_rev + 1 WHERE cid = $cid;",
            string.IsNullOrWhiteSpace(title) ? null : title.Trim(), now, "title", reindex: true);

    /// <summary>ゴミ箱へ移す。捨てた時刻を deleted_utc に残す。</summary>
    public void MoveToTrash(IReadOnlyCollection<long> cids, DateTimeOffset now)
        => UpdateEach(cids, "UPDATE captures SET deleted_utc = $v, updated_utc = $t WHERE cid = $cid AND deleted_utc IS NULL;",
            now.ToUnixTimeMilliseconds(), now, "trash", reindex: false);

    /// <summary>
    /// MoveToTrash only updates rows that are not yet trashed, so their first trash time is kept.
    /// This statement clears deleted_utc on every listed row. Its value is null, and UpdateEach
    /// binds that as DBNull.
    /// </summary>
    public void Restore(IReadOnlyCollection<long> cids, DateTimeOffset now)
        => UpdateEach(cids, "UPDATE captures SET deleted_utc = NULL, updated_utc = $t WHERE cid = $cid;",
            null, now, "restore", reindex: false);

    /// <summary>
    /// Runs the same statement once for each cid, binding $v, $t and $cid, all inside one
    /// transaction. An empty collection commits an empty transaction. LogChange inserts by
    /// selecting from captures, so a cid that has no row gets no log entry.
    /// </summary>
    private void UpdateEach(IReadOnlyCollection<long> cids, string sql, object? value,
                            DateTimeOffset now, string op, bool reindex)
    {
        ThrowIfReadOnly();
        using var tx = _conn.BeginTransaction();
        foreach (long cid in cids)
        {
            using (var cmd = _conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = sql;
                // A null value is bound as DBNull.Value, so the column receives SQL NULL.
                cmd.Parameters.AddWithValue("$v", value ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$t", now.ToUnixTimeMilliseconds());
                cmd.Parameters.AddWithValue("$cid", cid);
                cmd.ExecuteNonQuery();
            }
            LogChange(tx, cid, op, now);
            // Reindex runs after the UPDATE within the same transaction, so it reads the new
            // values.
            if (reindex) Reindex(cid, tx);
        }
        tx.Commit();
    }

    // ---------- 完全削除 ----------

    /// <summary>
    /// キャプチャの行と、それに付く索引・タグ・OCR・版・ファイルの行を消し、削除を change_log に積む。
    /// 消した行が指していたファイルのパスを返す（ファイルそのものを消すのは呼び出し側）。
    /// </summary>
    public IReadOnlyList<string> Purge(IReadOnlyCollection<long> cids, Guid deviceId, DateTimeOffset now)
    {
        // For each cid, this reads capture_id, collects the file paths, then deletes the dependent
        // rows and the captures row and logs 'purge'. All cids share one transaction. Cids that
        // have no captures row are skipped and leave no log entry.
        ThrowIfReadOnly();
        var paths = new List<string>();
        using var tx = _conn.BeginTransaction();
        foreach (long cid in cids)
        {
            byte[]? captureId;
            using (var find = _conn.CreateCommand())
            {
                find.Transaction = tx;
                find.CommandText = "SELECT capture_id FROM captures WHERE cid = $cid;";
                find.Parameters.AddWithValue("$cid", cid);
                // as byte[] gives null when no row exists, and the next line uses that to skip the
                // cid.
                captureId = find.ExecuteScalar() as byte[];
            }
            if (captureId is null) continue;

            using (var files = _conn.CreateCommand())
            {
                files.Transaction = tx;
                files.CommandText =
@"SELECT r.path, d.rel_path, f.file_name FROM files f JOIN dirs d ON d.dir_id = f.dir_id JOIN roots r ON r.root_id = f.root_id
WHERE f.cid = $cid;";
                files.Parameters.AddWithValue("$cid", cid);
                using var rd = files.ExecuteReader();
                while (rd.Read())
                    paths.Add(Path.Combine(rd.GetString(0), rd.GetString(1).Replace('/', Path.DirectorySeparatorChar), rd.GetString(2)));
            }

            // The log row is written with capture_id and device here, not through LogChange.
            // LogChange selects from captures, and that row is deleted earlier in this batch.
            using var cmd = _conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"DELETE FROM capture_fts WHERE rowid = $cid;
DELETE FROM capture_tags WHERE cid = $cid;
DELETE FROM ocr WHERE cid = $cid;
DELETE FROM sync_queue WHERE cid = $cid;
DELETE FROM versions WHERE cid = $cid;
DELETE FROM files WHERE cid = $cid;
DELETE FROM captures WHERE cid = $cid;
INSERT INTO change_log(entity, entity_id, op, fields, created_utc, device_id) VALUES ('capture', $id, 'purge', NULL, $t, $dev);";
            cmd.Parameters.AddWithValue("$cid", cid);
            cmd.Parameters.AddWithValue("$id", captureId);
            cmd.Parameters.AddWithValue("$t", now.ToUnixTimeMilliseconds());
            cmd.Parameters.AddWithValue("$dev", deviceId.ToByteArray(bigEndian: true));
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
        // Paths are returned only after the commit. Deleting the files themselves is left to the
        // caller.
        return paths;
    }

    // ---------- タグ ----------

    public static string NormalizeTag(string name) => name.Normalize(NormalizationForm.FormKC).Trim().ToLowerInvariant();

    /// <summary>
    /// Returns display names, not normalized names, in name order. A capture with no tags gives an
    /// empty list.
    /// </summary>
    public IReadOnlyList<string> GetTags(long cid)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT t.name FROM capture_tags ct JOIN tags t ON t.tag_id = ct.tag_id WHERE ct.cid = $cid ORDER BY t.name;";
        cmd.Parameters.AddWithValue("$cid", cid);
        var list = new List<string>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>
    /// Counts only links to captures that are not in the trash, so a tag used only by trashed
    /// captures does not appear. Order is most used first, then by name, capped at 200 tags.
    /// </summary>
    public IReadOnlyList<(string Name, int Count)> ListTags()
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT t.name, count(*) FROM tags t JOIN capture_tags ct ON ct.tag_id = t.tag_id JOIN captures c ON c.cid = ct.cid"
                        + " WHERE c.deleted_utc IS NULL GROUP BY t.tag_id ORDER BY count(*) DESC, t.name LIMIT 200;";
        var list = new List<(string, int)>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add((r.GetString(0), r.GetInt32(1)));
        return list;
    }

    /// <summary>
    /// Length is checked on the normalized name in UTF-16 units. An empty name or one over 50 units
    /// throws before the transaction opens. If the normalized name already exists, the first stored
    /// display name is kept. For example, "ＴＥＳＴ " on an empty table stores name "TEST" and
    /// name_norm "test".
    /// </summary>
    public void AddTag(IReadOnlyCollection<long> cids, string name, DateTimeOffset now)
    {
        ThrowIfReadOnly();
        var norm = NormalizeTag(name);
        if (norm.Length == 0) throw new ArgumentException("タグが空です。", nameof(name));
        if (norm.Length > 50) throw new ArgumentException("タグは50文字までです。", nameof(name));
        using var tx = _conn.BeginTransaction();
        long tagId;
        using (var cmd = _conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO tags(name, name_norm) VALUES ($n, $nn) ON CONFLICT(name_norm) DO NOTHING;"
                            + " SELECT tag_id FROM tags WHERE name_norm = $nn;";
            cmd.Parameters.AddWithValue("$n", name.Normalize(NormalizationForm.FormKC).Trim());
            cmd.Parameters.AddWithValue("$nn", norm);
            tagId = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
        foreach (long cid in cids)
        {
            using (var cmd = _conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // ON CONFLICT DO NOTHING lets a repeated add pass without error. LogChange and
                // Reindex still run for that cid.
                cmd.CommandText = "INSERT INTO capture_tags(tag_id, cid) VALUES ($t, $c) ON CONFLICT DO NOTHING;";
                cmd.Parameters.AddWithValue("$t", tagId);
                cmd.Parameters.AddWithValue("$c", cid);
                cmd.ExecuteNonQuery();
            }
            LogChange(tx, cid, "tag", now); Reindex(cid, tx);
        }
        tx.Commit();
    }

    /// <summary>
    /// If no tag has this normalized name, the subquery yields NULL and nothing is deleted, but the
    /// change is still logged and the capture reindexed. The tags row itself stays even when no
    /// capture uses it any more.
    /// </summary>
    public void RemoveTag(long cid, string name, DateTimeOffset now)
    {
        ThrowIfReadOnly();
        using var tx = _conn.BeginTransaction();
        using (var cmd = _conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM capture_tags WHERE cid = $c AND tag_id = (SELECT tag_id FROM tags WHERE name_norm = $nn);";
            cmd.Parameters.AddWithValue("$c", cid);
            cmd.Parameters.AddWithValue("$nn", NormalizeTag(name));
            cmd.ExecuteNonQuery();
        }
        LogChange(tx, cid, "untag", now); Reindex(cid, tx);
        tx.Commit();
    }

    // ---------- OCR（版ごとに 1 行） ----------

    public void SaveOcr(long cid, int version, string? lang, string engine, string text, string? wordsJson,
                        DateTimeOffset now)
    {
        // Keeps one row per (cid, version). Saving the same version again replaces language,
        // engine, text, words and time. Reindex follows so the full-text body carries the newest
        // OCR text. No change_log row is written.
        ThrowIfReadOnly();
        using var tx = _conn.BeginTransaction();
        using (var cmd = _conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText =
@"INSERT INTO ocr(cid, version_no, lang, engine, text, words, created_utc) VALUES ($c, $v, $l, $e, $x, $w, $t)
ON CONFLICT(cid, version_no) DO UPDATE SET lang = excluded.lang, engine = excluded.engine, text = excluded.text,
    words = excluded.words, created_utc = excluded.created_utc;";
            cmd.Parameters.AddWithValue("$c", cid);
            cmd.Parameters.AddWithValue("$v", version);
            cmd.Parameters.AddWithValue("$l", (object?)lang ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$e", engine);
            cmd.Parameters.AddWithValue("$x", text);
            cmd.Parameters.AddWithValue("$w", (object?)wordsJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$t", now.ToUnixTimeMilliseconds());
            cmd.ExecuteNonQuery();
        }
        Reindex(cid, tx);
        tx.Commit();
    }

    public string? GetOcrText(long cid)
    {
        using var cmd = _conn.CreateCommand();
        // Takes the highest version that has OCR, which can be older than the capture's current
        // version. Returns null when the capture has no OCR row.
        cmd.CommandText = "SELECT text FROM ocr WHERE cid = $c ORDER BY version_no DESC LIMIT 1;";
        cmd.Parameters.AddWithValue("$c", cid);
        return cmd.ExecuteScalar() as string;
    }

    public (int Version, string? WordsJson)? GetOcrWords(long cid)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT version_no, words FROM ocr WHERE cid = $c ORDER BY version_no DESC LIMIT 1;";
        cmd.Parameters.AddWithValue("$c", cid);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        // The version comes back with the words, so the caller can tell which version's image the
        // word data belongs to. words may be NULL even when a row exists.
        return (r.GetInt32(0), r.IsDBNull(1) ? null : r.GetString(1));
    }

    // ---------- 版上げ（編集した新しい版） ----------

    /// <summary>
    /// 編集した版を 1 行足す（画像と編集データの files、versions）。captures の現在の版・寸法もそれに進める。
    /// </summary>
    public void RegisterVersion(NewVersion v)
    {
        // In one transaction: ensure the image and versions directories, optionally repoint the
        // previous image row, add the image and edit_doc files rows, add the versions row pointing
        // at both, then advance captures and log 'edit'.
        ThrowIfReadOnly();
        using var tx = _conn.BeginTransaction();
        long imageDirId = EnsureDir(tx, v.RootId, v.RelativeDirectory);
        long versionsDirId = EnsureDir(tx, v.RootId, v.VersionsRelativeDirectory);
        if (v.PreviousImageMovedToVersions)
        {
            // 前の版の画像は版フォルダへ移してあるので、その行の置き場所を付け替える
            using var move = _conn.CreateCommand();
            move.Transaction = tx;
            // Only dir_id of the parent version's image row changes and file_name stays. The
            // recorded path becomes the versions directory plus the same file name.
            move.CommandText = "UPDATE files SET dir_id = $d WHERE cid = $c AND version_no = $pv AND role = 'image';";
            move.Parameters.AddWithValue("$d", versionsDirId);
            move.Parameters.AddWithValue("$c", v.Cid);
            move.Parameters.AddWithValue("$pv", v.ParentVersion);
            move.ExecuteNonQuery();
        }
        // The new image goes in the capture's directory. The edit data on the next line goes in
        // the versions directory.
        long imageFid = InsertFile(tx, v.Cid, v.VersionNo, "image", v.RootId, imageDirId,
                                   v.ImageFileName, v.ImageSize, v.ImageSha256, v.ImageLastWriteUtc);
        long editFid = InsertFile(tx, v.Cid, v.VersionNo, "edit_doc", v.RootId, versionsDirId,
                                  v.EditFileName, v.EditSize, v.EditSha256, v.EditLastWriteUtc);
        using (var cmd = _conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText =
@"INSERT INTO versions(cid, version_no, parent_version, image_fid, edit_fid, created_utc, device_id, summary)
VALUES ($c, $v, $pv, $if, $ef, $t, $dev, $s);
UPDATE captures SET current_version = $v, updated_utc = $t, width = $w, height = $h, meta_rev = meta_rev + 1 WHERE cid = $c;";
            cmd.Parameters.AddWithValue("$c", v.Cid);
            cmd.Parameters.AddWithValue("$v", v.VersionNo);
            cmd.Parameters.AddWithValue("$pv", v.ParentVersion);
            cmd.Parameters.AddWithValue("$if", imageFid);
            cmd.Parameters.AddWithValue("$ef", editFid);
            cmd.Parameters.AddWithValue("$t", v.CreatedAt.ToUnixTimeMilliseconds());
            cmd.Parameters.AddWithValue("$dev", v.DeviceId.ToByteArray(bigEndian: true));
            cmd.Parameters.AddWithValue("$s", (object?)v.Summary ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$w", v.Width);
            cmd.Parameters.AddWithValue("$h", v.Height);
            cmd.ExecuteNonQuery();
        }
        // The log time is the version's CreatedAt, not the current clock.
        LogChange(tx, v.Cid, "edit", v.CreatedAt);
        tx.Commit();
    }

    /// <summary>その版の編集データのファイル。</summary>
    public CaptureFile? GetEditDoc(long cid, int version)
        => GetFiles(cid).FirstOrDefault(f => f.VersionNo == version && f.Role == "edit_doc");

    /// <summary>版 1 の画像（撮ったままの原本）。</summary>
    public CaptureFile? GetOriginal(long cid)
        => GetFiles(cid).FirstOrDefault(f => f.VersionNo == 1 && f.Role == "image");

    /// <summary>
    /// Insert-or-ignore followed by a select returns the existing dir_id on repeat calls.
    /// Backslashes become '/', so "a\b" and "a/b" share one row.
    /// </summary>
    private long EnsureDir(SqliteTransaction tx, long rootId, string rel)
    {
        using var cmd = _conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
@"INSERT INTO dirs(root_id, rel_path) VALUES ($r, $p) ON CONFLICT(root_id, rel_path) DO NOTHING;
SELECT dir_id FROM dirs WHERE root_id = $r AND rel_path = $p;";
        cmd.Parameters.AddWithValue("$r", rootId);
        cmd.Parameters.AddWithValue("$p", rel.Replace('\\', '/'));
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// InsertFile returns the new fid through last_insert_rowid in the same command. verified_utc
    /// is set to the current clock, so new files sort after never-verified ones in FilesToVerify.
    /// </summary>
    private long InsertFile(SqliteTransaction tx, long cid, int version, string role, long rootId, long dirId,
                            string name, long size, byte[] sha, DateTime mtimeUtc)
    {
        using var cmd = _conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
@"INSERT INTO files(cid, version_no, role, root_id, dir_id, file_name, size, mtime_utc, sha256, verified_utc)
VALUES ($cid, $v, $role, $r, $d, $n, $s, $mt, $h, $now);
SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$cid", cid);
        cmd.Parameters.AddWithValue("$v", version);
        cmd.Parameters.AddWithValue("$role", role);
        cmd.Parameters.AddWithValue("$r", rootId);
        cmd.Parameters.AddWithValue("$d", dirId);
        cmd.Parameters.AddWithValue("$n", name);
        cmd.Parameters.AddWithValue("$s", size);
        cmd.Parameters.AddWithValue("$mt", ToUnixMs(mtimeUtc));
        cmd.Parameters.AddWithValue("$h", sha);
        cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    // ---------- 全文索引と変更記録 ----------

    /// <summary>
    /// タイトル・説明・アプリ・元の題・タグ・最新の OCR を 1 つの本文にまとめ、NFKC 正規化して capture_fts に入れ直す。
    /// </summary>
    private void Reindex(long cid, SqliteTransaction tx)
    {
        // Reads three result sets in order: the four text columns of captures, every tag name, and
        // the newest OCR text. NULL values are skipped.
        var parts = new List<string>();
        using (var read = _conn.CreateCommand())
        {
            read.Transaction = tx;
            read.CommandText =
@"SELECT title, description, source_app, source_title FROM captures WHERE cid = $c;
SELECT t.name FROM capture_tags ct JOIN tags t ON t.tag_id = ct.tag_id WHERE ct.cid = $c;
SELECT text FROM ocr WHERE cid = $c ORDER BY version_no DESC LIMIT 1;";
            read.Parameters.AddWithValue("$c", cid);
            using var r = read.ExecuteReader();
            // The do/while reads every result set, and NextResult moves to the next until none is
            // left.
            do
            {
                while (r.Read())
                {
                    for (int i = 0; i < r.FieldCount; i++)
                        if (!r.IsDBNull(i)) parts.Add(r.GetString(i));
                }
            } while (r.NextResult());
        }

        // Empty strings are dropped before joining with spaces. For example, title "Ａｂｃ" and tag
        // "x" give body "Abc x" after NFKC.
        var body = string.Join(' ', parts.Where(p => p.Length > 0)).Normalize(NormalizationForm.FormKC);
        using var cmd = _conn.CreateCommand();
        cmd.Transaction = tx;
        // The old row is deleted by rowid before the new one is inserted. rowid is always the cid,
        // which Query's MATCH filter and Purge depend on.
        cmd.CommandText =
@"DELETE FROM capture_fts WHERE rowid = $c;
INSERT INTO capture_fts(rowid, body) VALUES ($c, $b);";
        cmd.Parameters.AddWithValue("$c", cid);
        cmd.Parameters.AddWithValue("$b", body);
        cmd.ExecuteNonQuery();
    }

    /// <summary>変更を 1 行積む。端末は self の端末、無ければキャプチャを作った端末。</summary>
    private void LogChange(SqliteTransaction tx, long cid, string op, DateTimeOffset now)
    {
        // INSERT ... SELECT FROM captures writes nothing when the captures row is missing, so this
        // must run while the row exists. The entity id is the row's capture_id.
        using var cmd = _conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
@"INSERT INTO change_log(entity, entity_id, op, fields, created_utc, device_id)
SELECT 'capture', capture_id, $op, NULL, $t, coalesce((SELECT device_id FROM devices WHERE is_self = 1), origin_device_id)
FROM captures WHERE cid = $c;";
        cmd.Parameters.AddWithValue("$op", op);
        cmd.Parameters.AddWithValue("$t", now.ToUnixTimeMilliseconds());
        cmd.Parameters.AddWithValue("$c", cid);
        cmd.ExecuteNonQuery();
    }
}
