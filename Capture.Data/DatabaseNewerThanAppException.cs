namespace Capture.Data;

/// <summary>The on-disk schema is newer than this build understands — refuse to open rather
/// than risk corrupting it, and ask the user to upgrade the app.</summary>
public sealed class DatabaseNewerThanAppException : Exception
{
    public DatabaseNewerThanAppException(int dbVersion, int appVersion)
        : base($"ライブラリのDBは新しい版（{dbVersion}）です。このアプリ（版{appVersion}）では書き込めません。アプリを更新してください。")
        => DbVersion = dbVersion;

    /// <summary>The schema version found in the database.</summary>
    public int DbVersion { get; }
}
