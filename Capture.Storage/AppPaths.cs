/*
 * Derives the application's working folders and files from one base directory, recomputing each
 * path on every property read; a separate static class gives the default capture roots under the
 * user profile.
 */
namespace Capture.Storage;

/// <summary>運用用ディレクトリの構造。</summary>
public sealed class AppPaths
{
    public AppPaths(string baseDirectory)
    {
        // The base is made absolute once here, so a relative argument is resolved against the
        // current directory at construction and every derived path is absolute.
        Base = Path.GetFullPath(baseDirectory);
    }

    /// <summary>%LOCALAPPDATA%\CaptureApp。</summary>
    public static AppPaths Default() =>
        new(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CaptureApp"));

    public string Base { get; }
    public string Data => Path.Combine(Base, "data");
    public string Staging => Path.Combine(Base, "staging");
    public string Fallback => Path.Combine(Base, "fallback");
    public string Logs => Path.Combine(Base, "logs");
    public string DeviceFile => Path.Combine(Base, "device.json");
    public string LibraryDb => Path.Combine(Data, "library.db");
}

/// <summary>標準素材保存先。ユーザープロファイル直下に置く。</summary>
public static class DefaultRoots
{
    public static string Normal() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "capture");

    public static string Protected() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "capture-private");
}
