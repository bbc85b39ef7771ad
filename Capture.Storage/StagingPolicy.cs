/*
 * Chooses where a root's temporary files are staged, or refuses the root with
 * RootNotAllowedException. Decide first requires a volume that supports ACLs. It uses the app's
 * staging folder when the root shares that folder's volume. Otherwise it uses _system/staging
 * inside the root when the root is outside a sync folder, and a CaptureApp-staging folder at the
 * volume root when it is inside one. Whichever location is chosen is refused if it falls inside a
 * sync folder.
 */
namespace Capture.Storage;

/// <summary>ステージングの置き場と、そこに決めた理由。</summary>
public sealed record StagingDecision(string Directory, string Reason);

public sealed class RootNotAllowedException : Exception
{
    public RootNotAllowedException(string message)
        : base(message)
    {
    }
}

/// <summary>ステージングの置き場を決める。要求どおりに置けないなら受けない。</summary>
public static class StagingPolicy
{
    public const string VolumeStagingDirName = "CaptureApp-staging";

    public static StagingDecision Decide(string rootPath, AppPaths app, IPlatformFileSystem fs)
    {
        var path = Path.GetFullPath(rootPath);
        var volume = fs.GetVolumeRoot(path);
        string directory;
        string reason;
        if (!fs.SupportsAcl(volume))
        {
            // An empty file-system name appears as unknown in the message.
            var filesystem = fs.GetFileSystemName(volume);
            throw new RootNotAllowedException(
                $"このドライブ（{volume}、{(filesystem.Length > 0 ? filesystem : "不明")}）はアクセス権を持てないため、ステージングを本人だけにできません。保存先に選べません（仕様書 4.6・8.5、23.3の17）。");
        }
        if (fs.GetVolumeRoot(app.Base) == volume)
        {
            directory = app.Staging;
            reason = "ルートと %LOCALAPPDATA% が同じボリューム";
        }
        else if (!fs.IsInsideSyncRoot(path))
        {
            directory = Path.Combine(path, "_system", "staging");
            reason = "別のボリュームで、ルートは同期フォルダの外";
        }
        else
        {
            // For example, a root at D:\Sync\Shots on a volume whose root is D:\ stages into
            // D:\CaptureApp-staging.
            directory = Path.Combine(volume, VolumeStagingDirName);
            reason = "別のボリュームで、ルートは同期フォルダの中";
        }
        // 置き場そのものが同期されると、一時ファイルが同期に拾われる。
        if (fs.IsInsideSyncRoot(directory))
        {
            throw new RootNotAllowedException("ステージングの置き場（" + directory + "）が同期フォルダの中になるため、このルートは選べません。");
        }
        return new StagingDecision(directory, reason);
    }
}
