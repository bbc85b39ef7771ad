/*
 * AppSettings is an immutable record of user preferences whose initializers supply the defaults,
 * and Sanitize repairs a possibly malformed instance into a copy within bounds. Sanitize resets
 * undefined enum values to their defaults, clamps numbers, and rebuilds the nested editor and
 * export records. It also drops invalid regions and presets, lays stored hotkeys over the default
 * map and normalizes the keyword list. ParsedHotkeys turns the gesture strings into parsed
 * gestures. SettingsLoadResult carries loaded settings together with an optional notice and
 * problem kind.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Capture.Domain;

namespace Capture.Workflow;

/// <summary>
/// PURE. Persisted user preferences.
/// </summary>
public sealed record AppSettings
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Sanitize never changes this value, so a loaded record keeps whatever version it was stored
    /// with.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public ThemePreference Theme { get; init; } = ThemePreference.System;

    public bool StartWithWindows { get; init; }

    public AfterCaptureAction AfterCapture { get; init; } = AfterCaptureAction.ShowPreview;

    public bool CopyToClipboard { get; init; } = true;

    // --- capture ---
    public bool IncludeCursor { get; init; }

    public bool ShowMagnifier { get; init; } = true;

    /// <summary>
    /// Sanitize clamps this to 1–60 seconds, so 0 becomes 1 and 90 becomes 60.
    /// </summary>
    public int DelaySeconds { get; init; } = 3;

    /// <summary>
    /// Sanitize clamps this to 2–30 seconds.
    /// </summary>
    public int PreviewSeconds { get; init; } = 5;

    // --- clipboard history ---
    /// <summary>Remember the foreground window at capture time and let the editor's Crop pick it.</summary>
    public bool RecordSourceWindow { get; init; } = true;

    public bool ClipboardHistory { get; init; } = true;

    public bool ClipboardCloudSync { get; init; } = true;

    /// <summary>Sensitivity blacklist.</summary>
    public List<string> SensitiveKeywords { get; init; } = new();

    // --- OCR ---
    public bool AutoOcr { get; init; }

    /// <summary>Normal-root override; null → default location.</summary>
    public string? NormalRootPath { get; init; }

    /// <summary>Action → gesture string ("PrintScreen", "Ctrl+Shift+S"). Missing action = default.</summary>
    public Dictionary<HotkeyAction, string> Hotkeys { get; init; } = DefaultHotkeys();

    public bool HotkeyFallback { get; init; }

    public EditorDefaults Editor { get; init; } = new();

    public ExportSettings Export { get; init; } = new();

    public RegionRect? LastRegion { get; init; }

    public List<RegionPreset> RegionPresets { get; init; } = new();

    public WindowPlacement? LibraryWindow { get; init; }

    public WindowPlacement? EditorWindow { get; init; }

    public bool LibraryDetailsVisible { get; init; } = true;

    public bool FirstRunCompleted { get; init; }

    /// <summary>
    /// Each call builds a new dictionary from the preset, so callers can change the result without
    /// touching the preset or other callers' copies.
    /// </summary>
    public static Dictionary<HotkeyAction, string> DefaultHotkeys() =>
        HotkeyPresets.NewCapturePreferred.ToDictionary(kv => kv.Key, kv => kv.Value.ToString());

    /// <summary>Parsed gestures; unparseable entries map to the default gesture value.</summary>
    public IReadOnlyDictionary<HotkeyAction, HotkeyGesture> ParsedHotkeys()
    {
        var r = new Dictionary<HotkeyAction, HotkeyGesture>();
        // Keys are copied as they are, so an action missing from Hotkeys is also missing from the
        // result.
        foreach (var (action, text) in Hotkeys)
            r[action] = HotkeyGesture.TryParse(text, out var g) ? g! : default!;
        return r;
    }

    /// <summary>
    /// Clamp settings into valid bounds.
    /// </summary>
    public AppSettings Sanitize()
    {
        // This default instance is used only as the source of fallback enum values.
        var d = new AppSettings();
        // A null Editor or Export is replaced here so the nested with-expressions below have a
        // record to copy.
        var editor = Editor ?? new EditorDefaults();
        var export = Export ?? new ExportSettings();
        var r = this with
        {
            Theme = Enum.IsDefined(Theme) ? Theme : d.Theme,
            AfterCapture = Enum.IsDefined(AfterCapture) ? AfterCapture : d.AfterCapture,
            DelaySeconds = Math.Clamp(DelaySeconds, 1, 60),
            PreviewSeconds = Math.Clamp(PreviewSeconds, 2, 30),
        };
        // For example, a NaN stroke width falls back to the default, a stroke width of 100 becomes
        // 40, and a pixelate block of 4 becomes 8.
        r = r with { Editor = editor with
        {
            Color = string.IsNullOrWhiteSpace(editor.Color) ? new EditorDefaults().Color : editor.Color,
            StrokeWidth = ClampFinite(editor.StrokeWidth, 1, 40, new EditorDefaults().StrokeWidth),
            FontSize = ClampFinite(editor.FontSize, 8, 200, new EditorDefaults().FontSize),
            PixelateBlock = Math.Clamp(editor.PixelateBlock, 8, 64),
        } };
        // A JPEG quality of 10 becomes 30, and an undefined format falls back to the default
        // format.
        r = r with { Export = export with
        {
            NamingTemplate = string.IsNullOrWhiteSpace(export.NamingTemplate) ? new ExportSettings().NamingTemplate : export.NamingTemplate,
            Format = Enum.IsDefined(export.Format) ? export.Format : new ExportSettings().Format,
            JpegQuality = Math.Clamp(export.JpegQuality, 30, 100),
        } };
        // Invalid rects are dropped.
        r = r with { LastRegion = LastRegion is { IsValid: true } ? LastRegion : null };
        // Null presets, presets with invalid rectangles and presets with blank names are removed,
        // and only the first 20 survivors are kept in their original order.
        r = r with { RegionPresets = (RegionPresets ?? new List<RegionPreset>())
            .Where(p => p?.Rect is { IsValid: true } && !string.IsNullOrWhiteSpace(p.Name))
            .Take(20).ToList() };
        r = r with { Hotkeys = MergeHotkeys(Hotkeys) };
        // Trim, length-bound, dedupe and cap the keyword list.
        r = r with { SensitiveKeywords = (SensitiveKeywords ?? new List<string>())
            .Select(k => k?.Trim() ?? "").Where(k => k.Length is >= 2 and <= 100)
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(500).ToList() };
        // Keyword example: " ab " is trimmed to "ab", "a" is dropped as too short, and a later
        // "AB" is dropped as a case-insensitive duplicate. Window placements and the boolean flags
        // pass through unchanged.
        return r;
    }

    /// <summary>Non-finite values fall back; finite ones are clamped.</summary>
    private static double ClampFinite(double v, double min, double max, double fallback) =>
        double.IsFinite(v) ? Math.Clamp(v, min, max) : fallback;

    /// <summary>Active-keyword view handed to a recorder.</summary>
    public SensitiveOptions SensitiveSearch() => new() { Keywords = SensitiveKeywords };

    private static Dictionary<HotkeyAction, string> MergeHotkeys(Dictionary<HotkeyAction, string>? map)
    {
        // Starting from the defaults means any action absent from the stored map still ends up
        // with its default gesture.
        var merged = DefaultHotkeys();
        if (map is null) return merged;
        // Keys that are not defined HotkeyAction values are skipped, and a gesture TryParse
        // rejects keeps the default for that action.
        foreach (var (action, gesture) in map)
            if (Enum.IsDefined(action))
                merged[action] = HotkeyGesture.TryParse(gesture, out _) ? gesture ?? "" : merged[action];
        return merged;
    }
}

/// <summary>
/// Loaded settings plus an optional notice describing any load problem.
/// </summary>
public sealed record SettingsLoadResult(
    AppSettings Settings,
    string? Notice,
    SettingsLoadProblem Problem = SettingsLoadProblem.None,
    bool FileLeftInPlace = false);
