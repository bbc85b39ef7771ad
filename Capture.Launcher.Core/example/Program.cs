/*
 * Settings are loaded once, the selected bench preset is applied, a command line is previewed for
 * each mode, and then standard input is classified line by line until input ends.
 */
using System.Text;
using Capture.Launcher.Core;

// 使い方: LauncherExample <設定フォルダー>
// 設定を読み、各モードの capture-poc コマンド行（選択中の計測プリセットを適用）を表示し、
// 標準入力の各行の分類を表示する。
Console.OutputEncoding = Encoding.UTF8;
var loaded = LauncherSettings.Load(args.Length > 0 ? args[0] : Environment.CurrentDirectory);
var s = loaded.Settings;
if (loaded.Notice is { } notice) Console.WriteLine(notice);

var bench = s.Bench;
var selected = s.SelectedBenchPreset;
// Built-in presets are matched by key first, and user presets by name only if none matches; with
// neither, bench is used unchanged.
if (Presets.BenchBuiltIns.FirstOrDefault(p => p.Key == selected) is { } builtIn)
    bench = Presets.Apply(builtIn, bench);
else if (s.UserPresets.FirstOrDefault(p => p.Name == selected) is { } user)
    bench = Presets.Apply(user, bench);

foreach (var info in CommandInfo.All)
    Console.WriteLine($"{info.ShortTitle}: {CommandLine.Preview(CommandLine.Build(info.Command, bench, s.Border, s.Hotkey))}");

// Every line is classified as standard output.
while (Console.ReadLine() is { } line)
    Console.WriteLine($"{LogClassifier.Classify(line, isStdErr: false)}\t{line}");
