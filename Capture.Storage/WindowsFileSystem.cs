using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace Capture.Storage;

/// <summary>実機（Windows）のファイルシステム。ボリュームと権限は Win32 で見る。</summary>
public sealed class WindowsFileSystem : IPlatformFileSystem
{
    public void MoveNoReplace(string source, string destination)
    {
        // 別ボリュームへの File.Move は複写になり原子的でないので、先に断る
        if (!string.Equals(GetVolumeRoot(source), GetVolumeRoot(destination), StringComparison.OrdinalIgnoreCase))
            throw new IOException("ステージングと保存先が別のボリュームです: " + source + " → " + destination);
        File.Move(source, destination);   // 移動先があれば IOException（上書きしない）
    }

    public void FlushToDisk(FileStream stream) => stream.Flush(flushToDisk: true);

    public string GetVolumeRoot(string path)
    {
        var root = new StringBuilder(1024);
        if (!GetVolumePathNameW(Path.GetFullPath(path), root, root.Capacity)) throw LastError(path);
        return root.ToString();
    }

    public bool SupportsAcl(string volumeRoot) => (VolumeFlags(volumeRoot, out _) & FilePersistentAcls) != 0;

    public string GetFileSystemName(string volumeRoot)
    {
        VolumeFlags(volumeRoot, out var name);
        return name;
    }

    public bool IsNetworkPath(string fullPath) => GetDriveTypeW(GetVolumeRoot(fullPath)) == DriveRemote;

    public bool IsInsideSyncRoot(string path)
    {
        var full = Path.GetFullPath(path);
        return SyncRoots().Any(root =>
        {
            var r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return full.Equals(r, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        });
    }

    public void CreateOwnerOnlyDirectory(string path)
    {
        var info = new DirectoryInfo(path);
        if (info.Exists)
        {
            // 既存のリンクや他人のフォルダは、権限に触る前に断る
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new RootNotAllowedException("作業用フォルダが再解析ポイント（リンク）です: " + path);
            if (OwnerOf(path) != CurrentUser())
                throw new RootNotAllowedException("作業用フォルダの所有者が現在の利用者ではありません: " + path);
        }
        Directory.CreateDirectory(path);
        // 継承を切り、本人だけに全権（子にも継承）
        var acl = new RawSecurityDescriptor($"D:P(A;OICI;FA;;;{CurrentUser().Value})").DiscretionaryAcl!;
        var bytes = new byte[acl.BinaryLength];
        acl.GetBinaryForm(bytes, 0);
        var error = SetNamedSecurityInfoW(path, SeFileObject, DaclSecurityInformation | ProtectedDaclSecurityInformation,
            IntPtr.Zero, IntPtr.Zero, bytes, IntPtr.Zero);
        if (error != 0) throw new IOException(new Win32Exception((int)error).Message + ": " + path);
    }

    public void SetHidden(string path) => File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);

    /// <summary>OneDrive の環境変数と、エクスプローラーに登録された同期ルート（SyncRootManager）。</summary>
    private static IEnumerable<string> SyncRoots()
    {
        foreach (var name in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
            if (Environment.GetEnvironmentVariable(name) is { Length: > 0 } dir) yield return dir;
        using var manager = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager");
        if (manager is null) yield break;
        foreach (var provider in manager.GetSubKeyNames())
        {
            using var roots = manager.OpenSubKey(provider + @"\UserSyncRoots");
            if (roots is null) continue;
            foreach (var user in roots.GetValueNames())
                if (roots.GetValue(user) is string { Length: > 0 } dir) yield return dir;
        }
    }

    private static uint VolumeFlags(string volumeRoot, out string fileSystemName)
    {
        var name = new StringBuilder(261);
        bool ok = GetVolumeInformationW(volumeRoot, null, 0, out _, out _, out var flags, name, name.Capacity);
        fileSystemName = ok ? name.ToString() : "";
        return ok ? flags : 0;
    }

    private static SecurityIdentifier OwnerOf(string path)
    {
        var sd = new byte[1024];
        if (!GetFileSecurityW(path, OwnerSecurityInformation, sd, sd.Length, out _)) throw LastError(path);
        // 自己相対形式: 所有者の SID は 4 バイト目の位置に書かれた場所にある
        return new SecurityIdentifier(sd, BitConverter.ToInt32(sd, 4));
    }

    private static SecurityIdentifier CurrentUser()
    {
        var buffer = Marshal.AllocHGlobal(256);
        try
        {
            if (!GetTokenInformation(CurrentProcessToken, TokenUser, buffer, 256, out _)) throw LastError("TokenUser");
            return new SecurityIdentifier(Marshal.ReadIntPtr(buffer));
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    private static IOException LastError(string what) =>
        new(new Win32Exception(Marshal.GetLastWin32Error()).Message + ": " + what);

    private const uint FilePersistentAcls = 0x8, DriveRemote = 4;
    private const int SeFileObject = 1, OwnerSecurityInformation = 0x1, TokenUser = 1;
    private const uint DaclSecurityInformation = 0x4, ProtectedDaclSecurityInformation = 0x8000_0000;
    /// <summary>GetCurrentProcessToken() の擬似ハンドル。</summary>
    private static readonly IntPtr CurrentProcessToken = new(-4);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumePathNameW(string fileName, StringBuilder volumePathName, int bufferLength);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformationW(string rootPathName, StringBuilder? volumeName, int volumeNameSize,
        out uint serialNumber, out uint maxComponentLength, out uint fileSystemFlags, StringBuilder fileSystemName, int fileSystemNameSize);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetDriveTypeW(string rootPathName);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetFileSecurityW(string fileName, int requestedInformation, byte[] securityDescriptor, int length, out int lengthNeeded);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr token, int informationClass, IntPtr information, int length, out int returnLength);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint SetNamedSecurityInfoW(string objectName, int objectType, uint securityInfo,
        IntPtr owner, IntPtr group, byte[] dacl, IntPtr sacl);
}
