/*
 * Implements IPlatformFileSystem for tests over the real disk. Sync roots, network roots, volumes,
 * ACL support and foreign ownership are simulated by paths registered through the fluent Add
 * methods. Registered and queried paths pass through Normalize, and membership is decided by
 * IsUnder using ordinal, case-sensitive comparison. Moves are refused across simulated volumes,
 * and owner-only directory creation rejects links and registered foreign-owned folders.
 */
namespace Capture.Storage;

/// <summary>
/// 仕組みを試すための移植版（試験用）。
/// 実データは扱わない前提のサンドボックス用。
/// </summary>
public sealed class PortableFileSystem : IPlatformFileSystem
{
    private readonly List<string> _syncRoots = [];
    private readonly List<string> _networkRoots = [];
    private readonly HashSet<string> _foreignOwned = new(StringComparer.Ordinal);
    private readonly HashSet<string> _noAclVolumes = new(StringComparer.Ordinal);
    /// <summary>
    /// The keys are the registered mount points that GetVolumeRoot searches.
    /// </summary>
    private readonly Dictionary<string, string> _volumeOf = new(StringComparer.Ordinal);

    public PortableFileSystem AddSyncRoot(string path) { _syncRoots.Add(Normalize(path)); return this; }

    public PortableFileSystem AddVolume(string mountPoint, bool supportsAcl = true)
    {
        var root = Normalize(mountPoint);
        _volumeOf[root] = root;
        if (!supportsAcl) _noAclVolumes.Add(root);
        return this;
    }

    public PortableFileSystem AddNetworkRoot(string path) { _networkRoots.Add(Normalize(path)); return this; }
    public PortableFileSystem AddForeignOwnedDirectory(string path) { _foreignOwned.Add(Normalize(path)); return this; }

    public void MoveNoReplace(string source, string destination)
    {
        // A cross-volume move throws IOException, which CaptureSaver treats as a root problem.
        // File.Move with overwrite false also throws when the destination already exists.
        if (GetVolumeRoot(source) != GetVolumeRoot(destination))
            throw new IOException("ステージングと保存先が別のボリュームです: " + source + " → " + destination);

        File.Move(source, destination, overwrite: false);
    }

    public void FlushToDisk(FileStream stream) => stream.Flush(flushToDisk: true);

    public string GetVolumeRoot(string path)
    {
        var p = Normalize(path);
        string? best = null;
        foreach (var vol in _volumeOf.Keys)
        {
            // The longest registered mount that contains the path wins: with /mnt and /mnt/usb
            // registered, /mnt/usb/a maps to /mnt/usb. A path under no registered mount falls back
            // to its system path root.
            if (IsUnder(p, vol) && (best is null || vol.Length > best.Length)) best = vol;
        }
        return best ?? Path.GetPathRoot(p) ?? "/";
    }

    /// <summary>
    /// Any volume not registered as lacking ACL support reports true.
    /// </summary>
    public bool SupportsAcl(string volumeRoot) => !_noAclVolumes.Contains(Normalize(volumeRoot));
    public string GetFileSystemName(string volumeRoot) => SupportsAcl(volumeRoot) ? "test-acl" : "test-noacl";

    public bool IsNetworkPath(string path)
    {
        var p = Normalize(path);
        return _networkRoots.Any(r => IsUnder(p, r));
    }

    public bool IsInsideSyncRoot(string path)
    {
        var p = Normalize(path);
        return _syncRoots.Any(r => IsUnder(p, r));
    }

    public void CreateOwnerOnlyDirectory(string path)
    {
        var info = new DirectoryInfo(path);
        if (info.Exists)
        {
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new RootNotAllowedException("作業用フォルダが再解析ポイント（リンク）です: " + path);
            // These checks apply only to a folder that already exists; a new folder is created
            // without them.
            if (_foreignOwned.Contains(Normalize(path)))
                throw new RootNotAllowedException("作業用フォルダの所有者が現在の利用者ではありません: " + path);
        }

        if (OperatingSystem.IsWindows())
        {
            // On Windows no ACL is set here; the folder is only created.
            Directory.CreateDirectory(path);
        }
        else
        {
            Directory.CreateDirectory(path);
            // 既存でも緩い権限が残っていたら直す
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }

    public void SetHidden(string path)
    {
        // この実装では何もしない
    }

    /// <summary>
    /// GetFullPath resolves relative paths against the current directory and collapses . and ..
    /// segments. The trailing separator is then trimmed except on a root.
    /// </summary>
    private static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// The separator is appended so "/data2" does not count as under "/data". A root that keeps
    /// its separator after Normalize (a drive root such as "C:\") already ends in one.
    /// </summary>
    private static bool IsUnder(string path, string root) =>
        path == root || path.StartsWith(Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar, StringComparison.Ordinal)
        || root == "/"; // ルート "/" はどこでも一致
}
