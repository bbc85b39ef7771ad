/*
 * Checks the launcher's pure logic: building and previewing the command line for the capture tool,
 * applying and matching presets, loading and normalising the settings file, and classifying output
 * lines for display.
 */
using System.Text.Json.Nodes;
using Capture.Launcher.Core;
using Xunit;

namespace Capture.Tests.Launcher;

public class LauncherTests
{
    [Fact] // L1
    public void Build_and_preview_give_the_poc_command_line()
    {
        var args = CommandLine.Build(PocCommand.Bench, new BenchOptions("gdi", 3, 1, "none", "optimal", "C:\\My Captures"), new(), new());
        // Preview adds the executable name and quotes the root because it contains a space.
        Assert.Equal("capture-poc.exe bench --method gdi --count 3 --monitor 1 --filter none --level optimal --root \"C:\\My Captures\"",
            CommandLine.Preview(args));
        // A command without options yields only its name.
        Assert.Equal(["recover"], CommandLine.Build(PocCommand.Recover, new(), new(), new()));
        // CLI names match without regard to case, and null gives null.
        Assert.Equal(PocCommand.Hotkey, CommandInfo.FromCliName("HOTKEY"));
        Assert.Null(CommandInfo.FromCliName(null));
    }

    [Fact] // L2
    public void Presets_apply_and_match()
    {
        var current = new BenchOptions(Monitor: 2, Root: "r");
        var deep = Presets.BenchBuiltIns[1];
        var applied = Presets.Apply(deep, current);
        // The built-in preset sets method, count, filter and level but leaves monitor 2 and root
        // "r" from the current options.
        Assert.Equal(new BenchOptions("all", 100, 2, "up", "fastest", "r"), applied);
        Assert.True(Presets.Matches(deep, applied));
        // Matches fails on the untouched options because their values differ from the preset's.
        Assert.False(Presets.Matches(deep, current));

        var user = new UserPreset("mine", "bench", new() { ["count"] = 7, ["filter"] = "bogus" });
        var mine = Presets.Apply(user, current);
        // The unknown filter "bogus" is ignored and only the count applies; Matches still holds
        // afterwards.
        Assert.Equal(current with { Count = 7 }, mine);
        Assert.True(Presets.Matches(user, mine));
    }

    [Fact] // L3
    public void Settings_load_normalise_set_aside_and_save()
    {
        var dir = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.WriteAllText(LauncherSettings.PathOf(dir),
            """{"window":{"width":200},"lastCommand":"nope","bench":{"count":5000,"filter":"sub"},"hotkey":{"preset":"B"},"userPresets":[{"name":"x","command":"bench","values":{"count":3}},{"name":"","command":"bench"}]}""");
        var s = LauncherSettings.Load(dir).Settings;
        // The bad values come back as 900, "env" and 10, while valid ones such as filter "sub" and
        // hotkey preset "B" are kept.
        Assert.Equal((900, "env", 10, "sub", "B"), (s.WindowWidth, s.LastCommand, s.Bench.Count, s.Bench.Filter, s.Hotkey.Preset));
        // The nameless user preset is dropped.
        Assert.Single(s.UserPresets);

        s.LastCommand = "recover";
        Assert.True(s.TrySave(dir));
        Assert.Equal("recover", LauncherSettings.Load(dir).Settings.LastCommand);

        File.WriteAllText(LauncherSettings.PathOf(dir), "{ broken");
        var broken = LauncherSettings.Load(dir);
        Assert.NotNull(broken.Notice);
        // A file that doesn't parse is renamed aside as launcher-settings.broken-*.json and
        // reported through Notice, leaving no settings file in place.
        Assert.False(File.Exists(LauncherSettings.PathOf(dir)));
        Assert.Single(Directory.GetFiles(dir, "launcher-settings.broken-*.json"));
    }

    /// <summary>
    /// A line with 失敗 is a failure even when it also contains 完了, and 完了 on stderr counts as a
    /// failure too.
    /// </summary>
    [Theory] // L4
    [InlineData("── 計測 ──", false, LogKind.Separator)]
    [InlineData("保存 完了 だが 失敗", false, LogKind.Failure)]
    [InlineData("[OK] 保存", false, LogKind.Success)]
    [InlineData("完了", true, LogKind.Failure)]
    [InlineData("ふつう", false, LogKind.Normal)]
    [InlineData("  退避保存: 3件（容量不足）", false, LogKind.Failure)]
    public void Classify_lines(string line, bool stderr, LogKind kind) =>
        Assert.Equal(kind, LogClassifier.Classify(line, stderr));
}
