using System.Text.Json;
using System.Text.Json.Serialization;
using Capture.Workflow;

namespace Capture.App.Core;

/// <summary>設定の保存の結果。Saved が false なら、変更は手元だけにある。</summary>
internal sealed record SettingsUpdateResult(AppSettings Settings, bool Saved, bool StillProtecting, string? Note);

/// <summary>
/// 設定ファイル（%LOCALAPPDATA%\CaptureApp\settings.json）の読み書き。
/// 読めなかったファイルはその場に残し、上書きしない（手で直せるように）。
/// </summary>
internal static class SettingsStore
{
    public const string FileName = "settings.json";

    // 手で読み直せるよう、日本語や記号はそのまま書く。
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string PathOf(string directory) => Path.Combine(directory, FileName);

    /// <summary>読む。ファイルがなければ既定値。読めなければ既定値で動き、ファイルは残す。</summary>
    public static SettingsLoadResult Load(string directory)
    {
        var path = PathOf(directory);
        if (!File.Exists(path)) return new SettingsLoadResult(new AppSettings().Sanitize(), null);
        AppSettings? loaded;
        try { loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Json); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return LeftInPlace(SettingsLoadProblem.Unreadable, $"設定ファイルを開けませんでした（{ex.Message}）");
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
        {
            return LeftInPlace(SettingsLoadProblem.Corrupt, "設定ファイルの内容が壊れています");
        }
        if (loaded is null) return LeftInPlace(SettingsLoadProblem.Corrupt, "設定ファイルの内容が壊れています");
        // 新しい版のアプリが書いたファイルは、分かる項目だけ使い、ファイルは書き換えない。
        if (loaded.SchemaVersion > AppSettings.CurrentSchemaVersion)
            return new SettingsLoadResult(loaded.Sanitize(),
                "設定ファイルが新しい版のアプリで保存されています。この版で分かる項目だけを使い、ファイルは書き換えません。",
                SettingsLoadProblem.NewerSchema, FileLeftInPlace: true);
        return new SettingsLoadResult(loaded.Sanitize(), null);

        static SettingsLoadResult LeftInPlace(SettingsLoadProblem problem, string why) => new(new AppSettings().Sanitize(),
            why + "。既定の設定で起動しました。ファイルはそのまま残し、上書きしません（" + FileName + " を直すか消すと、次から保存します）。",
            problem, FileLeftInPlace: true);
    }

    /// <summary>
    /// 変えて保存する。守っているファイルが残っている間は保存しない。
    /// 書けなければ IOException / UnauthorizedAccessException。
    /// </summary>
    public static SettingsUpdateResult Update(string directory, AppSettings current, Func<AppSettings, AppSettings> change, bool protectExistingFile)
    {
        var next = change(current).Sanitize();
        var path = PathOf(directory);
        if (protectExistingFile && File.Exists(path))
            return new SettingsUpdateResult(next, false, true, "読めなかった設定ファイルを残しているため、変更は保存していません");
        Directory.CreateDirectory(directory);
        // 一時ファイルに書いてから置き換えるので、途中で止まっても前の設定が残る。
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(next, Json));
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
        return new SettingsUpdateResult(next, true, false,
            protectExistingFile ? "残していた設定ファイルがなくなったため、設定を保存しました" : null);
    }
}
