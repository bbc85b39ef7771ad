namespace Capture.Storage;

/// <summary>保存に使う OS 依存の操作。実機は <see cref="WindowsFileSystem"/>、試験は <see cref="PortableFileSystem"/>。</summary>
public interface IPlatformFileSystem
{
    /// <summary>上書きせずに移す。移動先がある時・別のボリュームの時は IOException。</summary>
    void MoveNoReplace(string source, string destination);

    /// <summary>書いた中身をディスクまで書き出す。</summary>
    void FlushToDisk(FileStream stream);

    /// <summary>パスを含むボリュームのルート（マウント先を含む）。</summary>
    string GetVolumeRoot(string path);

    /// <summary>ボリュームがアクセス権（ACL）を持てるか。</summary>
    bool SupportsAcl(string volumeRoot);

    /// <summary>ファイルシステムの名前。分からなければ ""。</summary>
    string GetFileSystemName(string volumeRoot);

    bool IsNetworkPath(string fullPath);

    /// <summary>OneDrive などの同期フォルダの中か。</summary>
    bool IsInsideSyncRoot(string path);

    /// <summary>本人だけが使えるフォルダを作る。リンクや他人の持ち物なら RootNotAllowedException。</summary>
    void CreateOwnerOnlyDirectory(string path);

    void SetHidden(string path);
}
