/*
 * Exercises LibraryDb against a real SQLite file in a temporary folder: schema creation and
 * upgrade, read-only opening of a newer schema, search, starring, trash and purge, and
 * registration of edit versions. Setup registers the device, a root and the unclassified project
 * that every capture row refers to, and Add registers one capture, so tests call Setup once and
 * then Add as often as needed. Copies taken before an upgrade go into a separate snapshots folder
 * so their presence can be checked.
 */
using Capture.Data;
using Capture.Domain;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Capture.Tests.Data;

public sealed class LibraryDbTests : IDisposable
{
    private const string Rel = "2026/01/_未分類_00000";
    /// <summary>
    /// Static so that Setup and the static Add helper register captures under the same device.
    /// </summary>
    private static readonly Guid Device = Guid.NewGuid();
    private static readonly DateTimeOffset Now = DateTimeOffset.Now;
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "capture-data-" + Guid.NewGuid().ToString("N"));
    private string DbPath => Path.Combine(_dir, "data", "library.db");
    private string Snapshots => Path.Combine(_dir, "snapshots");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private (long Root, Guid Project) Setup(LibraryDb db)
    {
        db.EnsureSelfDevice(Device, "AB12", "pc");
        return (db.EnsureRoot(Guid.NewGuid(), Path.Combine(_dir, "root"), "local", false, Now), db.EnsureUnclassifiedProject(Now));
    }

    private static long Add(LibraryDb db, (long Root, Guid Project) at, string title, int minute = 0)
    {
        // The minute offset gives each capture its own creation time, which decides the result
        // order checked later.
        var created = Now.AddMinutes(minute);
        var id = CaptureId.New(created);
        var name = CaptureFileName.ForImage(created.LocalDateTime, CaptureKind.Region, "AB12", "00000", id).ToString();
        // Every capture is registered as 123 bytes, the size that GetStats later reports.
        return db.Register(new RegisterCapture(id, created, CaptureKind.Region, Device, at.Project, Classification.Normal, 10, 20,
            at.Root, Rel, name, 123, new byte[32], false, "{}", DateTime.UtcNow, Title: title));
    }

    private static long[] Cids(LibraryDb db, LibraryQuery q) => db.Query(q).Select(r => r.Cid).ToArray();

    [Fact]
    public void Open_creates_the_schema_and_sqlite_fits()
    {
        using var db = LibraryDb.Open(DbPath, Snapshots);
        Assert.Equal(2, db.Version);
        Assert.False(db.IsReadOnly);
        var info = db.GetSqliteInfo();
        Assert.True(info.HasFts5 && info.MeetsMinimum, info.Version);
        Assert.False(Directory.Exists(Snapshots));   // 新規作成では退避しない
    }

    [Fact]
    public void Version_1_is_upgraded_after_a_snapshot()
    {
        using (var v2 = LibraryDb.Open(DbPath, Snapshots))
        {
            // 版 1 の形へ戻す
            using var cmd = v2.Connection.CreateCommand();
            // Dropping the columns added in version 2 and setting user_version back to 1 recreates
            // the older schema in the same file.
            cmd.CommandText = "ALTER TABLE captures DROP COLUMN meta_rev; ALTER TABLE files DROP COLUMN verified_utc;"
                            + " ALTER TABLE versions DROP COLUMN edit_fid; ALTER TABLE versions DROP COLUMN summary; PRAGMA user_version=1;";
            cmd.ExecuteNonQuery();
        }
        using var db = LibraryDb.Open(DbPath, Snapshots);
        Assert.Equal(2, db.Version);
        var snapshot = Assert.Single(Directory.GetFiles(Snapshots));
        // The snapshot's name records the target version, and it must still report user_version 1,
        // so it was copied before the upgrade ran.
        Assert.EndsWith("-before-v2.db", snapshot);
        // Pooling is off so that disposing the connection releases the snapshot file and the
        // temporary folder can be deleted.
        using (var check = new SqliteConnection("Data Source=" + snapshot + ";Pooling=False"))
        {
            check.Open();
            using var cmd = check.CreateCommand();
            cmd.CommandText = "PRAGMA user_version;";
            Assert.Equal(1L, cmd.ExecuteScalar());
        }
        // 版 2 で足した列に書ける
        var cid = Add(db, Setup(db), "x");
        // Writing after the reopen shows the upgraded schema accepts changes.
        db.SetStarred([cid], true, Now);
        Assert.True(db.Get(cid)!.IsStarred);
    }

    [Fact]
    public void Newer_database_opens_read_only()
    {
        using (var db = LibraryDb.Open(DbPath, Snapshots))
        {
            Add(db, Setup(db), "x");
            using var cmd = db.Connection.CreateCommand();
            // A user_version above the app's schema version 2 marks the file as made by a newer
            // app.
            cmd.CommandText = "PRAGMA user_version=3;";
            cmd.ExecuteNonQuery();
        }
        using var ro = LibraryDb.Open(DbPath, Snapshots);
        Assert.True(ro.IsReadOnly);
        // Reads still work on the read-only database; writes throw and report the file's version,
        // 3.
        var row = Assert.Single(ro.Query(new LibraryQuery()));
        Assert.Equal(3, Assert.Throws<DatabaseNewerThanAppException>(() => ro.SetTitle(row.Cid, "y", Now)).DbVersion);
    }

    [Theory]
    [InlineData("fts", "report", "Bug report")]
    [InlineData("fts", "エラー", "Sales chart")]   // OCR の文字
    [InlineData("fts", "releas", "Bug report")]   // タグ
    [InlineData("like", "%40%", "Sales chart")]   // 3 文字に満たない語は LIKE で OCR を探す
    [InlineData("like", "%ea%", "Bug report")]    // タグ名
    [InlineData("tag", "ＲＥＬＥＡＳＥ ", "Bug report")]
    public void Search_finds_titles_tags_and_ocr_text(string how, string term, string expected)
    {
        using var db = LibraryDb.Open(DbPath, Snapshots);
        var at = Setup(db);
        var bug = Add(db, at, "Bug report");
        var sales = Add(db, at, "Sales chart", 1);
        Add(db, at, "Meeting", 2);
        // The tag is added as "Release"; the tag case searches with a full-width, upper-case
        // spelling plus a trailing space, so tag lookup must fold width, case and outer spaces.
        db.AddTag([bug], "Release", Now);
        db.SaveOcr(sales, 1, "ja", "test", "エラー 404", null, Now);

        var q = how switch
        {
            "fts" => new LibraryQuery { FtsMatch = term },
            "like" => new LibraryQuery { LikePatterns = [term] },
            _ => new LibraryQuery { Tag = term },
        };
        // Each search must return exactly one title, so the other two captures must not match.
        Assert.Equal(new[] { expected }, db.Query(q).Select(r => r.Title));
    }

    [Fact]
    public void Star_trash_restore_and_purge()
    {
        using var db = LibraryDb.Open(DbPath, Snapshots);
        var at = Setup(db);
        var a = Add(db, at, "a");
        var b = Add(db, at, "b", 1);
        db.SetStarred([a], true, Now);
        Assert.Equal(new[] { a }, Cids(db, new LibraryQuery { Scope = LibraryScope.Starred }));

        db.MoveToTrash([a], Now);
        Assert.Equal(new[] { b }, Cids(db, new LibraryQuery()));
        Assert.Equal(new[] { a }, Cids(db, new LibraryQuery { Scope = LibraryScope.Trash }));
        db.Restore([a], Now);
        // After the restore both are listed again, b before a; b was created a minute later, so
        // the default listing is newest first.
        Assert.Equal(new[] { b, a }, Cids(db, new LibraryQuery()));

        db.AddTag([b], "t", Now);
        db.MoveToTrash([b], Now);
        var image = db.Get(b)!.ImagePath!;
        // Purge returns the image paths of the purged rows, and the row, its tag that is now
        // unused and its share of the stats all go away.
        Assert.Equal(new[] { image }, db.Purge([b], Device, Now));
        Assert.Null(db.Get(b));
        Assert.Empty(db.ListTags());
        // Only a remains: one capture of 123 bytes.
        Assert.Equal(new LibraryStats(1, 123, 0), db.GetStats());
    }

    [Fact]
    public void New_version_keeps_the_original_and_its_own_ocr()
    {
        using var db = LibraryDb.Open(DbPath, Snapshots);
        var at = Setup(db);
        var cid = Add(db, at, "a");
        var first = db.Get(cid)!;
        db.SaveOcr(cid, 1, "ja", "test", "古い文字", null, Now);
        var name2 = CaptureFileName.TryParse(first.FileName!, out var n) ? n!.WithVersion(2) : throw new InvalidOperationException();
        // Version 2 becomes current: its image stays in Rel with its own size and 30 x 40 pixels,
        // while the previous file is recorded under Rel/.versions beside the edit document.
        db.RegisterVersion(new NewVersion(cid, 2, 1, Device, Now, at.Root, Rel, name2.ToString(), 50, new byte[32], DateTime.UtcNow,
            Rel + "/.versions", name2.ToEditDoc().ToString(), 9, new byte[32], DateTime.UtcNow, true, 30, 40, "編集"));
        db.SaveOcr(cid, 2, "ja", "test", "新しい文字", null, Now);

        var row = db.Get(cid)!;
        Assert.Equal((2, name2.ToString(), 30), (row.CurrentVersion, row.FileName, row.Width));
        var original = db.GetOriginal(cid)!;
        Assert.Equal((first.FileName, Rel + "/.versions"), (original.FileName, original.RelativeDirectory));
        Assert.Equal(name2.ToEditDoc().ToString(), db.GetEditDoc(cid, 2)!.FileName);
        // GetOcrText returns the text of the current version only.
        Assert.Equal("新しい文字", db.GetOcrText(cid));
        Assert.Equal(new[] { cid }, Cids(db, new LibraryQuery { FtsMatch = "新しい", EditedOnly = true }));
        // The old version's OCR text is no longer found by search, although it was saved.
        Assert.Empty(Cids(db, new LibraryQuery { FtsMatch = "古い文" }));
    }
}
