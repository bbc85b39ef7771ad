/*
 * Entry point of a command-line tool: it switches console output to UTF-8, makes the process
 * per-monitor DPI aware, lowercases the first argument as the command, parses the rest into
 * Options and hands them to the matching Commands method. Usage errors print their message and the
 * help text and exit with 2. Options.Parse checks each flag's value and range as it reads it, then
 * checks method and preset after the loop.
 */
using System;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Capture.Imaging;
using Capture.Poc;

// capture-poc — 性能検証 CLI。
// 計測本体（フレーム取得 → 差分 → PNG → アトミック書き込み）は Capture.Imaging /
// Capture.Storage の本番クラスを使う。ここは検証専用の薄い入り口。
Console.OutputEncoding = Encoding.UTF8;
// Per-Monitor-V2 を保証する。
Native.SetProcessDpiAwarenessContext(Native.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);

// With no arguments the command is "help", which exits with 0.
string command = args.Length > 0 ? args[0].ToLowerInvariant() : "help";
try
{
    // Options are parsed before dispatch, so even "help" with a bad option fails here and exits
    // with 2.
    var opt = Options.Parse(args.Skip(1).ToArray());
    switch (command)
    {
        case "env": return Commands.Env(opt);
        case "bench": return Commands.Bench(opt);
        case "border": return Commands.Border(opt);
        case "hotkey": return Commands.Hotkey(opt);
        case "recover": return Commands.Recover(opt);
        case "help":
        default:
            Commands.Help();
            // An unknown command prints the same help but returns 2, so callers can tell it apart
            // from an explicit "help".
            return command == "help" ? 0 : 2;
    }
}
catch (Options.UsageException ex)
{
    Console.Error.WriteLine(ex.Message);
    Commands.Help();
    return 2;
}

internal sealed class Options
{
    public sealed class UsageException(string message) : Exception(message);

    public string Method { get; private set; } = "all";
    public int Count { get; private set; } = 10;
    /// <summary>
    /// Stays null when no --monitor flag is given.
    /// </summary>
    public int? Monitor { get; private set; }
    public PngFilter Filter { get; private set; } = PngFilter.Up;
    public CompressionLevel Level { get; private set; } = CompressionLevel.Fastest;
    public string? Root { get; private set; }
    public int HoldSeconds { get; private set; } = 5;
    public string Preset { get; private set; } = "A";

    // PNG は計測と本番で同一設定を使う。
    public PngOptions Png => new(Filter, Level, false);

    public static Options Parse(string[] a)
    {
        var o = new Options();
        // Next moves the shared loop index onto the value, so the loop does not read it again:
        // "--count 5" consumes both entries. A flag given as the last argument throws instead.
        string Next(ref int i)
        {
            if (i + 1 >= a.Length)
                throw new UsageException($"{a[i]} の値がありません。");
            return a[++i];
        }
        for (int i = 0; i < a.Length; i++)
        {
            switch (a[i])
            {
                case "--method": o.Method = Next(ref i).ToLowerInvariant(); break;
                case "--count": o.Count = ParseInt(Next(ref i), 1, 1000); break;
                case "--monitor": o.Monitor = ParseInt(Next(ref i), 0, 16); break;
                case "--root": o.Root = Next(ref i); break;
                case "--hold": o.HoldSeconds = ParseInt(Next(ref i), 0, 60); break;
                case "--preset": o.Preset = Next(ref i).ToUpperInvariant(); break;
                case "--filter":
                    o.Filter = Next(ref i).ToLowerInvariant() switch
                    {
                        "none" => PngFilter.None,
                        "sub" => PngFilter.Sub,
                        "up" => PngFilter.Up,
                        var f => throw new UsageException($"--filter は none/sub/up です: {f}"),
                    };
                    break;
                case "--level":
                    o.Level = Next(ref i).ToLowerInvariant() switch
                    {
                        "fastest" => CompressionLevel.Fastest,
                        "optimal" => CompressionLevel.Optimal,
                        var l => throw new UsageException($"--level は fastest/optimal です: {l}"),
                    };
                    break;
                default: throw new UsageException($"不明なオプションです: {a[i]}");
            }
        }
        // This check runs after the loop because the value is stored case-normalized, so "--method
        // WGC" becomes "wgc" and passes.
        if (o.Method is not ("all" or "wgc" or "dda" or "gdi"))
            throw new UsageException($"--method は all/wgc/dda/gdi です: {o.Method}");
        if (o.Preset is not ("A" or "B"))
            throw new UsageException($"--preset は A/B です: {o.Preset}");
        return o;
    }

    private static int ParseInt(string s, int min, int max)
    {
        // NumberStyles.None rejects signs and whitespace, so "-1" or " 5" fail. Bounds are
        // inclusive: --monitor 16 is accepted and 17 is rejected.
        if (!int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out int v) || v < min || v > max)
            throw new UsageException($"{min}〜{max} の整数を指定してください: {s}");
        return v;
    }
}
