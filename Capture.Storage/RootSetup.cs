/*
 * Decides whether a folder may become a root and, when it may, makes sure the folder carries a
 * marker. Check refuses network paths, and refuses protected roots that sit inside a sync folder.
 * It then asks StagingPolicy.Decide for a staging location and turns that method's
 * RootNotAllowedException into a refused RootCheck that carries the message. Initialize runs Check
 * first and throws on refusal. It then returns an existing marker whose protected flag matches, or
 * creates the folder and a new marker.
 */
namespace Capture.Storage;

/// <summary>ルートを選べるかどうかの答え。選べる時はステージングの置き場も返す。</summary>
public sealed record RootCheck(bool Allowed, string? Reason, StagingDecision? Staging);

/// <summary>ルートを新しく使い始める入口。ダイアログが選んだ瞬間に通す。</summary>
/// <remarks>
/// ネットワーク上やFATなどACLを持てない場所はアプリの世界に入れず、その場で選べないようにする。
/// </remarks>
public static class RootSetup
{
    public static RootCheck Check(string rootPath, bool isProtected, AppPaths app, IPlatformFileSystem fs)
    {
        // IsNetworkPath が見るのは絶対パスだけ。相対パスのままだと判定がいつも false になるので、先に GetFullPath で絶対にする。
        var path = Path.GetFullPath(rootPath);
        if (fs.IsNetworkPath(path))
        {
            return new RootCheck(
                Allowed: false,
                Reason: "ネットワーク上の場所（" + path + "）はMVPでは保存先にできません（仕様書 8.5）。",
                Staging: null);
        }
        // Only protected roots are tested here. An unprotected root inside a sync folder passes
        // this step, but Decide still refuses it if its staging location lands inside a sync
        // folder.
        if (isProtected && fs.IsInsideSyncRoot(path))
        {
            return new RootCheck(
                Allowed: false,
                Reason: "区分2・3の保存先（" + path + "）が同期フォルダの中です。保護ルートはOneDriveの外に置きます（仕様書 8.1）。",
                Staging: null);
        }
        try
        {
            // Exceptions from Decide other than RootNotAllowedException leave Check unchanged.
            return new RootCheck(Allowed: true, Reason: null, Staging: StagingPolicy.Decide(path, app, fs));
        }
        catch (RootNotAllowedException ex)
        {
            return new RootCheck(Allowed: false, Reason: ex.Message, Staging: null);
        }
    }

    /// <summary>識別子を作るか、作ってあるものを確かめて返す。</summary>
    /// <exception cref="RootNotAllowedException">
    /// 保護ルートが同期フォルダの中にある状態で初めて渡そうとした時、ネットワークなら、
    /// ボリュームがACLを持たない形式（FAT）なら、ステージングの置き場が同期フォルダの中になるなら。
    /// </exception>
    public static RootMarker Initialize(
        string rootPath,
        string deviceCode,
        bool isProtected,
        AppPaths app,
        IPlatformFileSystem fs)
    {
        // IDを作る前に確かめる。先に作ると、受けないフォルダに目印が残る。
        var check = Check(rootPath, isProtected, app, fs);
        if (!check.Allowed)
        {
            // Every refusing path in Check sets Reason, so the null-forgiving operator holds.
            throw new RootNotAllowedException(check.Reason!);
        }

        // A corrupt marker makes TryRead throw InvalidDataException, which propagates, so a broken
        // marker is never replaced with a new one.
        var existing = RootMarker.TryRead(rootPath);
        if (existing is not null)
        {
            // For example, a folder first set up as a normal root and now offered with isProtected
            // true is refused instead of being reused.
            if (existing.IsProtected != isProtected)
            {
                throw new RootNotAllowedException(
                    "このフォルダは" + (existing.IsProtected ? "保護ルート" : "通常のルート") + "として作られています: " + rootPath);
            }
            return existing;
        }
        // A folder that does not exist yet must be created before Create can write the marker into
        // it.
        Directory.CreateDirectory(rootPath);
        return RootMarker.Create(rootPath, deviceCode, isProtected, fs);
    }
}
