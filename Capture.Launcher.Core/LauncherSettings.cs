/*
 * Holds the launcher's window, command and bench/border/hotkey state and round-trips it through a
 * JSON file in a given directory. Load reads the file and hands the root object to FromJson. On
 * parse, IO or access errors it moves the bad file aside and returns defaults with a notice.
 * FromJson builds a fresh instance through the Get helpers, which take a value only if its JSON
 * type and range are right and otherwise keep a default. TrySave serialises through ToJson into a
 * .tmp file and then swaps it over the real file.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Capture.Launcher.Core;

/// <summary>
/// ランチャーのUI状態（launcher-settings.json）。チェックサムせず平文。
/// 欠損・型違い・不明キーは既定値へ正規化して読む。
/// </summary>
public sealed class LauncherSettings
{
    public const int CurrentSchemaVersion = 1;
    public const string FileName = "launcher-settings.json";

    /// <summary>
    /// Read back from the file but never written by ToJson, which always emits
    /// CurrentSchemaVersion.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    // window（null=初回）
    public int? WindowX { get; set; }
    public int? WindowY { get; set; }
    /// <summary>
    /// These defaults are used when the file lacks a size; FromJson only accepts widths 400–10000
    /// and heights 300–10000.
    /// </summary>
    public int WindowWidth { get; set; } = 900;
    public int WindowHeight { get; set; } = 680;
    public bool WindowMaximized { get; set; }

    /// <summary>直近に実行したCommand名。候補リストを開く既定値。</summary>
    public string LastCommand { get; set; } = "env";

    public bool AdvancedExpanded { get; set; } = false;

    public BenchOptions Bench { get; set; } = new BenchOptions("all", 10, null, "up", "fastest", null);
    public BorderOptions Border { get; set; } = new BorderOptions(5, null);
    public HotkeyOptions Hotkey { get; set; } = new HotkeyOptions("A", "wgc");

    /// <summary>
    /// FromJson keeps any string it finds here without checking it against the built-in or user
    /// preset names.
    /// </summary>
    public string SelectedBenchPreset { get; set; } = Presets.BuiltInPrefix + "おまかせ計測";
    public List<UserPreset> UserPresets { get; set; } = new();

    /// <summary>読込結果。Noticeは初期値へ戻した場合の通知文（無ければnull）。</summary>
    public sealed record LoadResult(LauncherSettings Settings, string? Notice);

    public static string PathOf(string settingsDirectory) => Path.Combine(settingsDirectory, FileName);

    /// <summary>settingsDirectory内のlauncher-settings.json。無ければ既定値。不正時は退避して初期値。</summary>
    public static LoadResult Load(string settingsDirectory)
    {
        var path = PathOf(settingsDirectory);
        // A missing file is the normal first-run case, so defaults come back with no notice.
        if (!File.Exists(path))
        {
            return new LoadResult(new LauncherSettings(), null);
        }
        try
        {
            // A root that parses but is not an object, such as an array, becomes a JsonException
            // so it takes the same backup path as unreadable JSON.
            var node = JsonNode.Parse(File.ReadAllText(path)) as JsonObject
                       ?? throw new JsonException("ルートがオブジェクトではありません。");
            return new LoadResult(FromJson(node), null);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // 不正ならlauncher-settings.broken-<日時>.jsonへ移動して初期値で起動。
            string? backup = null;
            try
            {
                // The backup name carries local time to the second; if File.Move fails, the notice
                // simply omits a file name.
                backup = Path.Combine(settingsDirectory,
                    $"launcher-settings.broken-{DateTime.Now:yyyyMMdd-HHmmss}.json");
                File.Move(path, backup);
            }
            catch (Exception ex2) when (ex2 is IOException or UnauthorizedAccessException)
            {
                backup = null;
            }

            string notice = backup == null
                ? "設定ファイルを読めなかったため、初期値で起動しました。"
                : $"設定ファイルを読めなかったため、初期値で起動しました（旧設定は {Path.GetFileName(backup)} へ退避）。";
            return new LoadResult(new LauncherSettings(), notice);
        }
    }

    /// <summary>一時ファイル→置換の安全保存。失敗はfalse（ログ/ボタン状態へ通知・未保存最小印は呼出側）。</summary>
    public bool TrySave(string settingsDirectory)
    {
        try
        {
            Directory.CreateDirectory(settingsDirectory);
            var path = PathOf(settingsDirectory);
            var temp = path + ".tmp";
            // Writing to a .tmp sibling first means a failure mid-write leaves the existing
            // settings file untouched.
            File.WriteAllText(temp, ToJson().ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            // File.Replace needs an existing destination, hence the Move branch on the first save.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Nullable members such as WindowX or Bench.Monitor are written as JSON null, which the
    /// readers map back to null.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["schemaVersion"] = CurrentSchemaVersion,
        ["window"] = new JsonObject
        {
            ["x"] = WindowX,
            ["y"] = WindowY,
            ["width"] = WindowWidth,
            ["height"] = WindowHeight,
            ["maximized"] = WindowMaximized,
        },
        ["lastCommand"] = LastCommand,
        ["advancedExpanded"] = AdvancedExpanded,
        ["bench"] = new JsonObject
        {
            ["method"] = Bench.Method,
            ["count"] = Bench.Count,
            ["monitor"] = Bench.Monitor,
            ["filter"] = Bench.Filter,
            ["level"] = Bench.Level,
            ["root"] = Bench.Root,
        },
        ["border"] = new JsonObject
        {
            ["hold"] = Border.Hold,
            ["monitor"] = Border.Monitor,
        },
        ["hotkey"] = new JsonObject
        {
            ["preset"] = Hotkey.Preset,
            ["method"] = Hotkey.Method,
        },
        ["selectedPreset"] = new JsonObject { ["bench"] = SelectedBenchPreset },
        ["userPresets"] = new JsonArray(UserPresets.Select(p => (JsonNode)new JsonObject
        {
            // Each value is deep-cloned because a JsonNode can belong to only one parent, and the
            // preset's own dictionary must stay usable afterwards.
            ["name"] = p.Name,
            ["command"] = p.Command,
            ["values"] = new JsonObject(p.Values.Select(kv => KeyValuePair.Create(kv.Key, kv.Value?.DeepClone()))),
        }).ToArray()),
    };

    /// <summary>JSON読込: フィールド型違い・範囲外・不明キーは既定値へ正規化。</summary>
    public static LauncherSettings FromJson(JsonObject o)
    {
        // Indexing a key on a non-object node throws InvalidOperationException, so a present but
        // non-object "window", "border", "hotkey" or "selectedPreset" makes Load fall back to
        // defaults.
        var def = new LauncherSettings();
        var s = new LauncherSettings
        {
            SchemaVersion = GetInt(o["schemaVersion"], def.SchemaVersion, 1, int.MaxValue),
        };
        // Window position accepts any integer; a missing or non-integer value becomes null,
        // meaning first launch.
        s.WindowX = GetNullableInt(o["window"]?["x"], int.MinValue, int.MaxValue);
        s.WindowY = GetNullableInt(o["window"]?["y"], int.MinValue, int.MaxValue);
        // Example: a stored width of 300 is below 400, so GetInt returns the default 900.
        s.WindowWidth = GetInt(o["window"]?["width"], def.WindowWidth, 400, 10000);
        s.WindowHeight = GetInt(o["window"]?["height"], def.WindowHeight, 300, 10000);
        s.WindowMaximized = GetBool(o["window"]?["maximized"], def.WindowMaximized);
        // The command name is kept only if CommandInfo.FromCliName returns non-null; otherwise it
        // resets to "env".
        s.LastCommand = CommandInfo.FromCliName(GetString(o["lastCommand"], null)) is not null
            ? GetString(o["lastCommand"], null)!
            : def.LastCommand;
        s.AdvancedExpanded = GetBool(o["advancedExpanded"], def.AdvancedExpanded);

        // The as cast makes a non-object "bench" fall back to these literal defaults instead of
        // throwing.
        s.Bench = BenchFromJson(o["bench"] as JsonObject, new BenchOptions("all", 10, null, "up", "fastest", null));
        s.Border = new BorderOptions(
            GetInt(o["border"]?["hold"], 5, 0, 60),
            GetNullableInt(o["border"]?["monitor"], 0, 16));
        s.Hotkey = new HotkeyOptions(
            GetChoice(o["hotkey"]?["preset"], "A", Presets.HotkeyPresets),
            GetChoice(o["hotkey"]?["method"], "wgc", Presets.SingleMethods));
        s.SelectedBenchPreset = GetString(o["selectedPreset"]?["bench"], def.SelectedBenchPreset)!;

        if (o["userPresets"] is JsonArray arr)
        {
            foreach (var node in arr)
            {
                // Entries that are not objects, lack a non-blank name or name an unrecognised
                // command are dropped; a missing or non-object "values" becomes empty.
                if (node is not JsonObject po) continue;
                string? name = GetString(po["name"], null);
                string? cmdName = GetString(po["command"], null);
                if (string.IsNullOrWhiteSpace(name) || CommandInfo.FromCliName(cmdName) is null) continue;
                var values = po["values"] as JsonObject ?? new JsonObject();
                s.UserPresets.Add(new UserPreset(name!, cmdName!,
                    values.ToDictionary(kv => kv.Key, kv => kv.Value?.DeepClone())));
            }
        }
        return s;
    }

    /// <summary>
    /// Fields missing or invalid in o keep the matching baseValues field; Presets.Apply relies on
    /// this to layer a user preset onto the current values.
    /// </summary>
    public static BenchOptions BenchFromJson(JsonObject? o, BenchOptions baseValues)
    {
        if (o == null) return baseValues;
        // Monitor and root differ: a present key holding null or an invalid value yields null, not
        // the base value, so a saved null clears it; only an absent key keeps the base.
        return new BenchOptions(
            GetChoice(o["method"], baseValues.Method, Presets.BenchMethods),
            GetInt(o["count"], baseValues.Count, 1, 1000),
            o.ContainsKey("monitor") ? GetNullableInt(o["monitor"], 0, 16) : baseValues.Monitor,
            GetChoice(o["filter"], baseValues.Filter, Presets.Filters),
            GetChoice(o["level"], baseValues.Level, Presets.Levels),
            o.ContainsKey("root") ? GetString(o["root"], null) : baseValues.Root);
    }

    private static string? GetString(JsonNode? n, string? fallback)
        => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : fallback;

    /// <summary>
    /// Matching ignores case but returns the spelling from allowed, so "WGC" becomes "wgc".
    /// </summary>
    private static string GetChoice(JsonNode? n, string fallback, IReadOnlyList<string> allowed)
    {
        var s = GetString(n, fallback);
        return s != null && allowed.Contains(s, StringComparer.OrdinalIgnoreCase)
            ? allowed.First(x => string.Equals(x, s, StringComparison.OrdinalIgnoreCase))
            : fallback;
    }

    private static bool GetBool(JsonNode? n, bool fallback)
        => n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;

    /// <summary>
    /// TryGetValue&lt;int&gt; fails for fractional numbers, strings and numbers outside int range,
    /// so those also yield the fallback.
    /// </summary>
    private static int GetInt(JsonNode? n, int fallback, int min, int max)
        => n is JsonValue v && v.TryGetValue<int>(out var i) && i >= min && i <= max ? i : fallback;

    private static int? GetNullableInt(JsonNode? n, int min, int max)
        => n is JsonValue v && v.TryGetValue<int>(out var i) && i >= min && i <= max ? i : null;
}
