/*
 * Tests the capture-poc command-line tool: its option parsing, its private statistics formatter
 * and whole runs through the assembly's entry point. Each run sends stdout and stderr into one
 * writer and sets HOME to a temporary folder. That lets the tests check exit codes, printed text
 * and the files written.
 */
using System.IO.Compression;
using System.Reflection;
using Capture.Imaging;
using Xunit;

namespace CapturePoc.Tests;

public class OptionsTests
{
    [Fact]
    public void Parse_reads_every_option_normalises_case_and_keeps_the_last_repeat()
    {
        // Later repeats win, so count is 1000. Method is lower-cased, preset is upper-cased, and
        // filter and level match ignoring case. The word after --root is taken as its value even
        // though it looks like an option.
        var o = Options.Parse(["--method", "GDI", "--count", "3", "--count", "1000", "--monitor", "16", "--filter", "Sub",
            "--level", "OPTIMAL", "--root", "--count", "--hold", "0", "--preset", "b"]);
        Assert.Equal(("gdi", 1000, (int?)16, PngFilter.Sub, CompressionLevel.Optimal, "--count", 0, "B"),
            (o.Method, o.Count, o.Monitor, o.Filter, o.Level, o.Root, o.HoldSeconds, o.Preset));
        var d = Options.Parse([]);
        Assert.Equal(("all", 10, (int?)null, PngFilter.Up, CompressionLevel.Fastest, (string?)null, 5, "A"),
            (d.Method, d.Count, d.Monitor, d.Filter, d.Level, d.Root, d.HoldSeconds, d.Preset));
    }

    /// <summary>
    /// 1000 is accepted above and 1001 is rejected, so the count bound is inclusive.
    /// </summary>
    [Theory]
    [InlineData("--count")]               // 値がない
    [InlineData("--count", "1001")]       // 範囲外
    [InlineData("--monitor", "+3")]       // 符号は数として読まない
    [InlineData("--filter", "paeth")]
    [InlineData("--level", "smallest")]
    [InlineData("--method", "bitblt")]
    [InlineData("--preset", "C")]
    [InlineData("--verbose")]
    public void Parse_rejects_bad_options(params string[] args) =>
        Assert.Throws<Options.UsageException>(() => Options.Parse(args));

    [Theory]
    [InlineData(new double[] { 20, 1, 19, 2, 18, 3, 17, 4, 16, 5, 15, 6, 14, 7, 13, 8, 12, 9, 11, 10 }, "中央    10.0  p95    19.0  最大    20.0")]
    [InlineData(new double[] { 4.5 }, "中央     4.5  p95     4.5  最大     4.5")]
    public void Stat_gives_nearest_rank_median_p95_and_max(double[] values, string expected)
    {
        // Stat is private and static, so it is invoked by reflection. With nearest rank on 20
        // values, the median is sorted rank 10 and p95 is rank 19, giving 10 and 19. A single
        // value fills all three figures.
        var stat = typeof(Commands).GetMethod("Stat", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Equal(expected, stat.Invoke(null, [values]));
    }
}

/// <summary>capture-poc をその入り口から動かす（Win32 は stubs/win32 の代役）。HOME は一時フォルダー。</summary>
public class ModeTests
{
    private static readonly string Home = Directory.CreateTempSubdirectory("capture-poc-").FullName;

    /// <summary>
    /// XDG_DATA_HOME is cleared so the tool's data folder resolves under HOME/.local/share, which
    /// is where the recover test plants its file.
    /// </summary>
    static ModeTests()
    {
        Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Home, recursive: true);
    }

    /// <summary>
    /// Passes args as the entry point's single argument and returns the exit code and the combined
    /// output. The finally block restores the original writers even if the run throws.
    /// </summary>
    private static (int Code, string Out) Run(params string[] args)
    {
        var (o, e, w) = (Console.Out, Console.Error, new StringWriter());
        Console.SetOut(w);
        Console.SetError(w);
        try { return ((int)typeof(Options).Assembly.EntryPoint!.Invoke(null, [args])!, w.ToString()); }
        finally { Console.SetOut(o); Console.SetError(e); }
    }

    [Theory] // P1
    [InlineData(0, "help")]
    [InlineData(2, "shoot")]
    [InlineData(2, "help", "--count", "0")]
    public void Help_unknown_mode_and_bad_option_print_usage_with_their_exit_code(int code, params string[] args)
    {
        var (c, output) = Run(args);
        Assert.Equal(code, c);
        Assert.Contains("capture-poc <コマンド> [オプション]", output);
    }

    [Fact] // P3
    public void Bench_with_gdi_saves_registers_and_logs_each_shot()
    {
        var root = Path.Combine(Home, "bench");
        var (code, output) = Run("bench", "--method", "gdi", "--count", "2", "--root", root);
        Assert.Equal(0, code);
        Assert.Contains("[gdi] 2件  1920x1080", output);
        // Two PNGs with _FUL_ in their names must exist somewhere under root.
        Assert.Equal(2, Directory.GetFiles(root, "*_FUL_*.png", SearchOption.AllDirectories).Length);
        // The CSV path follows the four-character 記録: prefix on its own output line.
        var csv = output.Split('\n').Single(l => l.StartsWith("記録: ", StringComparison.Ordinal))[4..].Trim();
        var rows = File.ReadAllLines(csv).Skip(1).Select(l => l.Split(',')).ToList();
        Assert.Equal(2, rows.Count);
        // By column index, 2 holds the method, 4 the width, 15 a quoted ok and 17 normal.
        Assert.All(rows, r => Assert.Equal(("gdi", "1920", "\"ok\"", "normal"), (r[2], r[4], r[15], r[17])));
    }

    [Fact] // P6
    public void Recover_counts_leftovers_and_touches_nothing()
    {
        var staging = Path.Combine(Home, ".local", "share", "CaptureApp-PoC", "staging");
        Directory.CreateDirectory(staging);
        var partial = Path.Combine(staging, "20260101-000000_FUL_AB12_00000_01a27b9c9b477fe4bd365b71f4271986.png.partial");
        File.WriteAllText(partial, "");
        var (code, output) = Run("recover", "--root", Path.Combine(Home, "recover"));
        Assert.Equal(0, code);
        Assert.Contains("書きかけ Orphan", output);
        Assert.Contains("書きかけ 1件、退避中 0件", output);
        // Recover only reports, so the leftover file stays where it was.
        Assert.True(File.Exists(partial));
    }
}
