/*
 * Exercises the storage layer in a temporary folder: saving captures into normal and protected
 * roots, falling back when a root is refused, refusing unsuitable roots at setup, sorting staging
 * leftovers, resolving the device identity, atomic writes, file verification, and writing and
 * rolling back edit versions. Most tests set up a root with RootSetup and pass its library id to
 * CaptureSaver through SaveContext, since a save checks the root against that id.
 * PortableFileSystem lets a case declare a path as a network root, a sync root or a volume without
 * ACL support, and Partials checks that saves leave no partial files.
 */
using System.Security.Cryptography;
using Capture.Domain;
using Capture.Imaging;
using Capture.Storage;
using Xunit;

namespace Capture.Tests.Storage;

public sealed class StorageTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "capture-storage-" + Guid.NewGuid().ToString("N"));
    private readonly AppPaths _app;
    private readonly string _root;

    public StorageTests()
    {
        _app = new AppPaths(Path.Combine(_dir, "app"));
        _root = Path.Combine(_dir, "root");
        // Creating the folder up front lets Dispose delete it even when a test writes nothing
        // there.
        Directory.CreateDirectory(_dir);
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static SaveRequest Request(Classification c = Classification.Normal) =>
        new(PixelBuffer.Create(5, 3), CaptureKind.Region, ProjectRef.Unclassified, c, DateTimeOffset.Now);

    private static byte[] Sha(string path) { using var sha = SHA256.Create(); return sha.ComputeHash(File.ReadAllBytes(path)); }

    /// <summary>
    /// Searches the whole test folder, staging included, for partial files left by a save.
    /// </summary>
    private IEnumerable<string> Partials() => Directory.EnumerateFiles(_dir, "*" + CaptureSaver.PartialSuffix, SearchOption.AllDirectories);

    [Fact]
    public void Capture_is_saved_into_the_root()
    {
        var fs = new WindowsFileSystem();
        var normal = RootSetup.Initialize(_root, "AB12", false, _app, fs);
        var prot = RootSetup.Initialize(_root + "-private", "AB12", true, _app, fs);
        // SaveContext carries both roots and the device code; the classification decides which
        // root a save uses.
        var saver = new CaptureSaver(new SaveContext(new(_root, normal.LibraryId), new(_root + "-private", prot.LibraryId), "AB12", _app, fs));

        var r = saver.Save(Request());
        Assert.False(r.IsFallback, r.FallbackReason);
        Assert.Equal(Path.Combine(_root, r.RelativeDirectory, r.FileName.ToString()), r.FinalPath);
        // An unclassified capture lands in the unclassified project folder.
        Assert.EndsWith(CaptureLayout.UnclassifiedFolderName, r.RelativeDirectory);
        Assert.Equal(new FileInfo(r.FinalPath).Length, r.Size);
        Assert.Equal(Sha(r.FinalPath), r.Sha256);
        Assert.True(CaptureFileName.TryParse(Path.GetFileName(r.FinalPath), out _));
        // A Confidential capture goes under the protected root.
        Assert.StartsWith(_root + "-private", saver.Save(Request(Classification.Confidential)).FinalPath);
        Assert.Empty(Partials());
    }

    [Theory]
    [InlineData("no-marker")]
    [InlineData("other-library")]
    [InlineData("network")]
    public void Refused_root_falls_back(string problem)
    {
        var fs = new PortableFileSystem();
        // no-marker uses a root that was never set up, other-library swaps in a new expected id,
        // and network sets the root up normally before marking it as a network path.
        var id = problem == "no-marker" ? Guid.NewGuid() : RootSetup.Initialize(_root, "AB12", false, _app, fs).LibraryId;
        if (problem == "other-library") id = Guid.NewGuid();
        if (problem == "network") fs.AddNetworkRoot(_root);
        var saver = new CaptureSaver(new SaveContext(new(_root, id), new(_root + "-private", Guid.NewGuid()), "AB12", _app, fs));

        var r = saver.Save(Request());
        Assert.True(r.IsFallback);
        Assert.NotNull(r.FallbackReason);
        // Every refusal still saves the image, into the app's fallback folder, with a reason and a
        // correct hash.
        Assert.StartsWith(_app.Fallback, r.FinalPath);
        Assert.Equal(Sha(r.FinalPath), r.Sha256);
        Assert.Empty(Partials());
    }

    [Theory]
    [InlineData("network")]
    [InlineData("protected-in-sync")]
    [InlineData("no-acl")]
    [InlineData("staging-in-sync")]
    [InlineData("other-kind")]
    public void Root_setup_refuses(string problem)
    {
        var fs = new PortableFileSystem();
        bool isProtected = problem == "protected-in-sync";
        switch (problem)
        {
            case "network": fs.AddNetworkRoot(_root); break;
            // The protected root lies under _dir, which is marked as a sync folder.
            case "protected-in-sync": fs.AddSyncRoot(_dir); break;
            case "no-acl": fs.AddVolume(_dir, supportsAcl: false); break;
            // 別ボリュームで同期フォルダの中：作業用はボリューム直下になり、そこも同期される
            case "staging-in-sync": fs.AddVolume(_root).AddSyncRoot(_root); break;
            // The root is first set up as protected, so setting it up again as a normal root is
            // refused.
            case "other-kind": RootSetup.Initialize(_root, "AB12", true, _app, fs); break;
        }
        bool hadMarker = File.Exists(RootMarker.PathOf(_root));
        Assert.Throws<RootNotAllowedException>(() => RootSetup.Initialize(_root, "AB12", isProtected, _app, fs));
        // A refusal must neither create nor remove the marker.
        Assert.Equal(hadMarker, File.Exists(RootMarker.PathOf(_root)));
        // Check reports a reason without throwing; the other-kind case is not checked here.
        if (problem != "other-kind") Assert.NotNull(RootSetup.Check(_root, isProtected, _app, fs).Reason);
    }

    [Fact]
    public void Staging_leftovers_are_sorted()
    {
        var name = CaptureFileName.ForImage(DateTime.Now, CaptureKind.Full, "AB12", "00000", CaptureId.New(DateTimeOffset.Now));
        var other = name.WithVersion(2);
        Directory.CreateDirectory(_app.Staging);
        foreach (var n in new[] { "junk", name.ToString(), other.ToString() })
            File.WriteAllText(Path.Combine(_app.Staging, n + CaptureSaver.PartialSuffix), "x");

        // The predicate tells Scan which names are already stored: a parsed name it accepts is
        // Duplicate, one it rejects is Orphan, and a name that doesn't parse is Unknown.
        var found = StagingRecovery.Scan(_app.Staging, n => n == other).ToDictionary(l => Path.GetFileName(l.PartialPath), l => l.State);
        Assert.Equal(LeftoverState.Unknown, found["junk.partial"]);
        Assert.Equal(LeftoverState.Orphan, found[name + ".partial"]);
        Assert.Equal(LeftoverState.Duplicate, found[other + ".partial"]);
        // A missing staging folder yields no leftovers rather than an error.
        Assert.Empty(StagingRecovery.Scan(Path.Combine(_dir, "none"), _ => true));
    }

    [Theory]
    [InlineData("file", DeviceIdentity.Source.File)]
    [InlineData("db", DeviceIdentity.Source.RestoredFromDatabase)]
    [InlineData("broken", DeviceIdentity.Source.RestoredFromDatabase)]
    [InlineData("new", DeviceIdentity.Source.Created)]
    public void Device_identity_comes_from_file_then_db_then_new(string start, DeviceIdentity.Source expected)
    {
        var fs = new WindowsFileSystem();
        // Every case except "new" offers an identity from the database.
        var fromDb = start == "new" ? null : new DeviceIdentity(Guid.NewGuid(), "DB12");
        DeviceIdentity? inFile = null;
        // For "file", a first Resolve without a database identity writes the file, which must then
        // win over the database identity.
        if (start == "file") inFile = DeviceIdentity.Resolve(_app, fs, null, out _, out _);
        // A file holding only "{" can't be read, so the database identity is used and the problem
        // reported.
        if (start == "broken") { Directory.CreateDirectory(_app.Base); File.WriteAllText(_app.DeviceFile, "{"); }

        var id = DeviceIdentity.Resolve(_app, fs, fromDb, out var source, out var problem);
        Assert.Equal(expected, source);
        Assert.Equal(start == "broken", problem is not null);
        // The expected identity is the file's if one was written, else the database's, else the
        // newly created one.
        Assert.Equal(inFile ?? fromDb ?? id, id);
        // 選んだものは書き戻され、次はファイルから読める
        Assert.Equal(id, DeviceIdentity.Resolve(_app, fs, null, out var next, out _));
        Assert.Equal(DeviceIdentity.Source.File, next);
    }

    [Fact]
    public void Atomic_file_replaces_but_never_overwrites_on_create()
    {
        var fs = new WindowsFileSystem();
        var path = Path.Combine(_dir, "a.json");
        AtomicFile.CreateNew(path, [1, 2], fs);
        // CreateNew refuses an existing file and leaves its contents as they were.
        Assert.Throws<IOException>(() => AtomicFile.CreateNew(path, [9], fs));
        Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(path));
        AtomicFile.Replace(path, [3], fs);
        Assert.Equal(new byte[] { 3 }, File.ReadAllBytes(path));
        // No temporary files remain beside the target.
        Assert.Equal(new[] { "a.json" }, Directory.GetFiles(_dir).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData("match", VerifyOutcome.Match)]
    [InlineData("size", VerifyOutcome.Mismatch)]
    [InlineData("content", VerifyOutcome.Mismatch)]
    [InlineData("missing", VerifyOutcome.Missing)]
    public void Verifier_checks_size_then_hash(string change, VerifyOutcome expected)
    {
        var path = Path.Combine(_dir, "f.png");
        File.WriteAllBytes(path, [1, 2, 3]);
        var sha = Sha(path);
        // The size case is caught by length alone; the content case keeps 3 bytes but changes the
        // last one, so only the hash can catch it.
        if (change == "size") File.WriteAllBytes(path, [1, 2]);
        if (change == "content") File.WriteAllBytes(path, [1, 2, 4]);
        if (change == "missing") File.Delete(path);
        Assert.Equal(expected, FileVerifier.Verify(path, 3, sha).Outcome);
    }

    [Fact]
    public void Version_is_written_beside_the_versions_folder_and_rolled_back()
    {
        var fs = new WindowsFileSystem();
        var marker = RootSetup.Initialize(_root, "AB12", false, _app, fs);
        var saved = new CaptureSaver(new SaveContext(new(_root, marker.LibraryId), new(_root + "-p", Guid.Empty), "AB12", _app, fs)).Save(Request());
        // Version 2 of the saved capture, with a new 7 x 2 image and the two-byte edit document
        // "{}".
        var req = new VersionSaveRequest(new(_root, marker.LibraryId), false, saved.RelativeDirectory, saved.FileName, 2,
            PixelBuffer.Create(7, 2), [(byte)'{', (byte)'}']);
        var writer = new VersionWriter(_app, fs);

        var v = writer.Save(req);
        var dir = Path.Combine(_root, saved.RelativeDirectory);
        var versions = Path.Combine(_root, v.VersionsRelativeDirectory);
        // The new image keeps the original's name with version 2 and sits in the original's
        // folder; the edit document and the previous image go to the versions folder.
        Assert.Equal(saved.FileName.WithVersion(2), v.ImageName);
        Assert.Equal(Sha(Path.Combine(dir, v.ImageName.ToString())), v.ImageSha256);
        Assert.Equal(Sha(Path.Combine(versions, v.EditName.ToString())), v.EditSha256);
        Assert.Equal(2, v.EditSize);
        Assert.True(v.PreviousMoved);
        // The previous image is moved, not re-encoded: its hash is unchanged.
        Assert.Equal(saved.Sha256, Sha(Path.Combine(versions, saved.FileName.ToString())));
        Assert.Empty(Partials());

        // Rollback is expected to return null and restore the first layout: only the original file
        // in its folder and an empty versions folder that still exists.
        Assert.Null(writer.Rollback(req, v));
        Assert.Equal(new[] { saved.FinalPath }, Directory.GetFiles(dir));
        Assert.Empty(Directory.GetFiles(versions));
    }
}
