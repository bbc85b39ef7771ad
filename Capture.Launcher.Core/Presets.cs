/*
 * Holds the allowed option values and the built-in bench presets, and applies or compares presets
 * against the current BenchOptions. Built-ins overwrite four fields directly; user presets are
 * replayed through LauncherSettings.BenchFromJson, so their invalid values leave the current ones
 * in place.
 */
using System.Text.Json.Nodes;

namespace Capture.Launcher.Core;

/// <summary>
/// プリセットの型付き適用（不正な値は現在値のまま）と、現在値との一致判定。
/// </summary>
public static class Presets
{
    public const string BuiltInPrefix = "builtin:";

    /// <summary>計測方法の候補（all/wgc/dda/gdi）。</summary>
    public static readonly IReadOnlyList<string> BenchMethods = new[] { "all", "wgc", "dda", "gdi" };

    /// <summary>単独方式の候補（wgc/dda/gdi）。</summary>
    public static readonly IReadOnlyList<string> SingleMethods = new[] { "wgc", "dda", "gdi" };

    public static readonly IReadOnlyList<string> Filters = new[] { "up", "sub", "none" };
    public static readonly IReadOnlyList<string> Levels = new[] { "fastest", "optimal" };
    public static readonly IReadOnlyList<string> HotkeyPresets = new[] { "A", "B" };

    public sealed record BuiltIn(string Name, string Purpose, string Method, int Count, string Filter, string Level)
    {
        public string Key => BuiltInPrefix + Name;
    }

    /// <summary>計測プリセットの組み込み4件。文言はユーザーに説明する向き。</summary>
    public static readonly IReadOnlyList<BuiltIn> BenchBuiltIns = new[]
    {
        new BuiltIn("おまかせ計測", "ツール既定のまま計測します", "all", 10, "up", "fastest"),
        new BuiltIn("じっくり計測", "回数を増やしてばらつきを均します", "all", 100, "up", "fastest"),
        new BuiltIn("速さ優先", "最速方式だけを短時間で確認します", "wgc", 10, "none", "fastest"),
        new BuiltIn("高圧縮で計測", "ファイルを小さくする条件で測ります", "all", 10, "sub", "optimal"),
    };

    /// <summary>保存時点の現在UI値をvaluesへ。</summary>
    public static Dictionary<string, JsonNode?> ToValues(BenchOptions b) => new()
    {
        ["method"] = b.Method,
        ["count"] = b.Count,
        ["monitor"] = b.Monitor,
        ["filter"] = b.Filter,
        ["level"] = b.Level,
        ["root"] = b.Root,
    };

    /// <summary>
    /// Monitor and Root are left as they are, so a built-in preset never changes them.
    /// </summary>
    public static BenchOptions Apply(BuiltIn p, BenchOptions current)
        => current with { Method = p.Method, Count = p.Count, Filter = p.Filter, Level = p.Level };

    /// <summary>
    /// Values are cloned because a JsonNode can have only one parent; the new JsonObject would
    /// otherwise take over the preset's nodes.
    /// </summary>
    public static BenchOptions Apply(UserPreset p, BenchOptions current)
        => LauncherSettings.BenchFromJson(new JsonObject(p.Values.Select(kv => KeyValuePair.Create(kv.Key, kv.Value?.DeepClone()))), current);

    /// <summary>
    /// Compares only the four fields a built-in sets, ignoring case, so Monitor and Root never
    /// affect the match.
    /// </summary>
    public static bool Matches(BuiltIn p, BenchOptions b)
        => string.Equals(p.Method, b.Method, StringComparison.OrdinalIgnoreCase)
           && p.Count == b.Count && string.Equals(p.Filter, b.Filter, StringComparison.OrdinalIgnoreCase)
           && string.Equals(p.Level, b.Level, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Relies on record value equality: a preset with count 100 applied to a current count of 10
    /// yields a different record, so it does not match.
    /// </summary>
    public static bool Matches(UserPreset p, BenchOptions current)
        => Apply(p, current) == current; // 現在UI値へ適用して変化が無ければ一致
}
