using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace Capture.Launcher.Core;

// --- 引数組み立て -----
public static class CommandLine
{
    public const string ExeName = "capture-poc.exe";

    /// <summary>The arguments that start the program in the given mode. The mode's name comes
    /// first, followed by that mode's options. A monitor or root that was not given is left out.</summary>
    public static IReadOnlyList<string> Build(PocCommand command, BenchOptions bench, BorderOptions border, HotkeyOptions hotkey)
    {
        var args = new List<string> { CommandInfo.Of(command).CliName };
        // Env and Recover take no options, so for them the list holds only the mode name.
        switch (command)
        {
            case PocCommand.Bench:
                // Invariant culture keeps numbers the same on every machine, whatever its regional
                // settings.
                args.AddRange(new[] { "--method", bench.Method, "--count", bench.Count.ToString(CultureInfo.InvariantCulture) });
                if (bench.Monitor is { } monitor) args.AddRange(new[] { "--monitor", monitor.ToString(CultureInfo.InvariantCulture) });
                args.AddRange(new[] { "--filter", bench.Filter, "--level", bench.Level });
                // A root that is only spaces counts as not given, so no bare --root is passed.
                if (!string.IsNullOrWhiteSpace(bench.Root)) args.AddRange(new[] { "--root", bench.Root! });
                break;
            case PocCommand.Border:
                args.AddRange(new[] { "--hold", border.Hold.ToString(CultureInfo.InvariantCulture) });
                if (border.Monitor is { } borderMonitor) args.AddRange(new[] { "--monitor", borderMonitor.ToString(CultureInfo.InvariantCulture) });
                break;
            case PocCommand.Hotkey:
                args.AddRange(new[] { "--preset", hotkey.Preset, "--method", hotkey.Method });
                break;
        }
        return args;
    }

    /// <summary>A preview of the command line, so a person can see in advance what this mode would
    /// run. It shows the program's name, then each argument in order. An argument that is empty or
    /// holds a space or a tab is put in quotation marks.</summary>
    public static string Preview(IReadOnlyList<string> args)
    {
        // The program name heads the preview only; Build never puts it in the argument list.
        var line = new StringBuilder(ExeName);
        foreach (var arg in args)
        {
            line.Append(' ');
            line.Append(NeedsQuote(arg) ? $"\"{arg}\"" : arg);
        }
        return line.ToString();
    }

    /// <summary>
    /// An empty argument is quoted so it still shows as its own argument, e.g. "" rather than
    /// nothing between two spaces.
    /// </summary>
    private static bool NeedsQuote(string s) => s.Length == 0 || s.Contains(' ') || s.Contains('\t');
}

/// <summary>② 速度計測のオプション。</summary>
public sealed record BenchOptions(
    string Method = "all", int Count = 10, int? Monitor = null,
    string Filter = "up", string Level = "fastest", string? Root = null);

public sealed record BorderOptions(int Hold = 5, int? Monitor = null);

public sealed record HotkeyOptions(string Preset = "A", string Method = "wgc");

/// <summary>Each mode's name, titles and description as the screens show them, listed in menu
/// order.</summary>
public static class CommandInfo
{
    /// <param name="CliName">The mode's name on the command line. It is the first argument after
    /// the program name.</param>
    /// <param name="ListLabel">The label on the mode's menu line.</param>
    public sealed record Entry(
        PocCommand Command, string CliName, string ListLabel, string Title, string ShortTitle,
        string Description, bool HasOptions, bool RunsUntilStopped);

    /// <summary>
    /// Of and FromCliName take the first match, so each Command and each CliName must appear only
    /// once.
    /// </summary>
    public static readonly IReadOnlyList<Entry> All = new[]
    {
        new Entry(PocCommand.Env, "env", "① 環境チェック (env)", "① 環境チェック（env）", "① 環境チェック",
            "このPCで撮影できるかを調べます。", HasOptions: false, RunsUntilStopped: false),
        new Entry(PocCommand.Bench, "bench", "② 速度計測 (bench)", "② 速度計測（bench）", "② 速度計測",
            "撮影と保存を繰り返して時間を測ります。", HasOptions: true, RunsUntilStopped: false),
        new Entry(PocCommand.Border, "border", "③ 黄色い枠の確認 (border)", "③ 黄色い枠の確認（border）", "③ 黄色い枠の確認",
            "画面収録の黄色い枠を消せるか目で確かめます。", HasOptions: true, RunsUntilStopped: false),
        new Entry(PocCommand.Hotkey, "hotkey", "④ 撮影キーのお試し (hotkey)", "④ 撮影キーのお試し（hotkey）", "④ 撮影キーのお試し",
            "キーを押して撮影できるか試します（停止するまで動きます）。", HasOptions: true, RunsUntilStopped: true),
        new Entry(PocCommand.Recover, "recover", "⑤ 保存もれの確認 (recover)", "⑤ 保存もれの確認（recover）", "⑤ 保存もれの確認",
            "書きかけ・退避中の画像を数えます（消しません）。", HasOptions: false, RunsUntilStopped: false),
    };

    /// <summary>
    /// First throws when a mode has no entry in All, so every PocCommand value needs one here or
    /// Build fails.
    /// </summary>
    public static Entry Of(PocCommand c) => All.First(e => e.Command == c);

    /// <summary>The mode that the name stands for, ignoring case. Returns null when the name is
    /// none of the modes.</summary>
    public static PocCommand? FromCliName(string? name) =>
        All.FirstOrDefault(e => string.Equals(e.CliName, name, StringComparison.OrdinalIgnoreCase))?.Command;
}
