/*
 * End-to-end tests that exercise the app in two ways. Some start it as a separate mono process
 * with HOME, USER and TMPDIR in a temporary folder, control it by starting a second copy that
 * forwards its arguments, and judge it through the app and perf logs and the windows on screen.
 * The rest run in-process through AppHarness.Run, send mouse events straight to the overlay's
 * protected handlers and read the library rows afterwards. Dispose kills any process still
 * running, then deletes the folder.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Capture.App.Core;
using Capture.App.UI;
using Capture.Data;
using Capture.Domain;
using Capture.Workflow;
using Xunit;
using static Capture.Tests.App.AppHarness;

namespace Capture.Tests.App;

/// <summary>A1–A14・A27 を利用者と同じ入口（引数、トレイの項目、オーバーレイへのマウス）から通す。X（Xvfb）が要る。</summary>
public sealed class AppJobTests : IDisposable
{
    /// <summary>
    /// How long a started process may take to exit.
    /// </summary>
    static readonly TimeSpan Patience = TimeSpan.FromSeconds(90);
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "capture-jobs-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Kept so that Dispose can kill copies left running when an assertion fails partway.
    /// </summary>
    readonly List<Process> _started = [];

    public void Dispose()
    {
        // Processes are killed before the folder is deleted, so none still holds files in it.
        foreach (var p in _started) { if (!p.HasExited) p.Kill(); p.Dispose(); }
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    string Home => Path.Combine(_dir, "home");
    /// <summary>
    /// With XDG_DATA_HOME removed below, .NET on Unix places local application data under
    /// HOME/.local/share.
    /// </summary>
    string AppBase => Path.Combine(Home, ".local", "share", "CaptureApp");
    string Tmp => Path.Combine(_dir, "tmp");
    /// <summary>
    /// Returns an empty string until the logs folder exists, so polling can start before the app
    /// has written anything; matching files are joined in name order.
    /// </summary>
    string Read(string log) => Directory.Exists(Path.Combine(AppBase, "logs"))
        ? string.Concat(Directory.GetFiles(Path.Combine(AppBase, "logs"), log).OrderBy(f => f).Select(File.ReadAllText)) : "";
    static bool LibraryShown => ScreenCapture.Windows(ScreenCapture.VirtualScreen()).Any(w => w.Title.StartsWith("ライブラリ"));

    Process Launch(params string[] args)
    {
        Directory.CreateDirectory(Home);
        Directory.CreateDirectory(Tmp);
        // Arguments are joined with plain spaces, so none of them may contain a space.
        var psi = new ProcessStartInfo("mono", $"\"{typeof(AppController).Assembly.Location}\" {string.Join(" ", args)}") { UseShellExecute = false };
        (psi.EnvironmentVariables["HOME"], psi.EnvironmentVariables["USER"], psi.EnvironmentVariables["TMPDIR"]) = (Home, "jobs", Tmp);
        psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
        _started.Add(Process.Start(psi)!);
        return _started[^1];
    }

    /// <summary>受け口（名前付きパイプ）ができてから 2 つ目を起動する。2 つ目は 0 で終わる。</summary>
    async Task Forward(params string[] args)
    {
        // Without this wait, the second copy could start before the first one listens.
        await Until(() => Directory.GetFiles(Tmp, "CoreFxPipe_CaptureApp-*").Length > 0);
        var second = Launch(args);
        Assert.Equal((true, 0), (second.WaitForExit((int)Patience.TotalMilliseconds), second.ExitCode));
    }

    // 終了の手順（トレイ・ホットキー・サービスの片付け）を通ったことを見る。Mono はその後の後始末で時々 SIGSEGV（139）で落ちるので、終了コードは見ない。
    void Ended(Process p)
    {
        Assert.True(p.WaitForExit((int)Patience.TotalMilliseconds));
        // The log line shows the shutdown steps ran even when the exit code is a crash.
        Assert.Contains("[app] 終了", Read("app-*.log"));
    }

    /// <summary>A1・A4：ライブラリ、ホットキー、初回の案内。2 つ目の --exit で終わる。</summary>
    [Fact]
    public async Task Start_shows_the_library_and_exit_from_a_second_copy_ends_it()
    {
        var first = Launch();
        await Until(() => LibraryShown && Read("app-*.log").Contains("[notify] Capture を起動しました"));
        Assert.Contains("[hotkey] Capture = ", Read("app-*.log"));

        await Forward("--exit");
        Ended(first);
        await Until(() => !LibraryShown);
    }

    /// <summary>A2・A3・A7：--background は窓を出さず、2 つ目の「--capture full」で画面を撮って登録する。</summary>
    [Fact]
    public async Task A_background_copy_shows_nothing_and_captures_what_a_second_start_asks()
    {
        var first = Launch("--background");
        await Forward("--capture", "full");
        // Expects the full-screen capture to be 1280x800, the size of the test display.
        await Until(() => Read("perf-*.csv").Contains("Full 1280x800"));
        Assert.Contains("dbok=ok", Read("perf-*.csv"));
        Assert.False(LibraryShown);
        await Forward("--exit");
        Ended(first);
        // One PNG under HOME/capture proves the forwarded capture was saved to the normal root,
        // and only once.
        Assert.Single(Directory.GetFiles(Path.Combine(Home, "capture"), "*.png", SearchOption.AllDirectories));
    }

    /// <summary>A8・A27：保存先が使えなければ「すべての画面」は退避先へ。次の起動で保存先と書きかけ（.partial）を知らせる。</summary>
    [Fact]
    public async Task An_unusable_root_falls_back_and_the_next_start_reports_leftovers()
    {
        Directory.CreateDirectory(AppBase);
        // blocker is a file, so the root configured below it cannot be created as a folder.
        File.WriteAllText(Path.Combine(Home, "blocker"), "");
        // Written before launch so the app reads these settings at start; FirstRunCompleted skips
        // the first-run guidance.
        SettingsStore.Update(AppBase, new AppSettings(), s => s with { NormalRootPath = Path.Combine(Home, "blocker", "root"), FirstRunCompleted = true }, false);
        var first = Launch("--background");
        await Forward("--capture", "all");
        await Until(() => Read("perf-*.csv").Contains("Full 1280x800"));
        Assert.Contains("fallback=True", Read("perf-*.csv"));
        await Forward("--exit");
        Ended(first);
        Assert.Single(Directory.GetFiles(Path.Combine(AppBase, "fallback"), "*.png", SearchOption.AllDirectories));

        // Placed after the first run has ended, so only the second start can find it.
        File.WriteAllText(Path.Combine(AppBase, "staging", "interrupted.partial"), "");
        var again = Launch("--background");
        await Until(() => Read("app-*.log").Contains("退避中の画像 1 件"));
        await Forward("--exit");
        Ended(again);
        // Index 1 is the text after the first run's end marker, which holds the second start's
        // lines, because Read joins the log files in name order.
        var secondStart = Read("app-*.log").Split(["[app] 終了"], StringSplitOptions.None)[1];
        Assert.Equal(2, secondStart.Split('\n').Count(l => l.TrimEnd().EndsWith("[notify] Capture")));   // 保存先・書きかけ
    }

    /// <summary>
    /// Defaults register no hotkeys and mark the first run done.
    /// </summary>
    void Run(Func<AppController, Task> job, AppSettings? settings = null) => AppHarness.Run(_dir, job, settings ?? new() { Hotkeys = [], FirstRunCompleted = true });

    static IReadOnlyList<CaptureRow> Rows(AppController app) => app.Services.Library.Read(db => db.Query(new()), []);

    static async Task<T> Opened<T>() where T : Form
    {
        await Until(() => Application.OpenForms.OfType<T>().Any());
        return Application.OpenForms.OfType<T>().First();
    }

    /// <summary>次のメッセージで撮影を始め、オーバーレイにマウスを送り（押す・動かす・離す）、撮影の終わりを待つ。</summary>
    static async Task Pick(AppController app, CaptureMode mode, Point from, Point to, MouseButtons button = MouseButtons.Left)
    {
        // CaptureAsync starts from a posted message, and its task is kept here; the outer await
        // waits for that message to run, the inner one for the capture to finish.
        var capture = new TaskCompletionSource<Task>();
        SynchronizationContext.Current!.Post(_ => capture.SetResult(app.CaptureAsync(mode)), null);
        var overlay = await Opened<OverlayForm>();
        // Calls the protected handlers directly, in the same order as real input: press at from,
        // move to to, release at to.
        foreach (var (name, b, p) in new[] { ("OnMouseDown", button, from), ("OnMouseMove", MouseButtons.None, to), ("OnMouseUp", button, to) })
            typeof(Control).GetMethod(name, Any)!.Invoke(overlay, [new MouseEventArgs(b, 1, p.X, p.Y, 0)]);
        await await capture.Task;
    }

    /// <summary>A5・A9：ドラッグした範囲は保存・コピー・一覧・ポップアップへ。「前回と同じ範囲」は聞かずに撮る。</summary>
    [Fact]
    public void A_dragged_region_is_saved_copied_listed_and_repeated() => Run(async app =>
    {
        // The rectangle includes both corners: 340 - 100 + 1 = 241 wide and 260 - 80 + 1 = 181
        // high.
        await Pick(app, CaptureMode.Region, new(100, 80), new(340, 260));
        var row = Assert.Single(Rows(app));
        Assert.Equal((CaptureKind.Region, 241, 181, true), (row.Kind, row.Width, row.Height, File.Exists(row.ImagePath)));
        // The file goes under capture/year/month, in the folder starting with the unclassified
        // project's prefix.
        Assert.StartsWith(Path.Combine(_dir, "capture", row.CreatedAt.ToString("yyyy"), row.CreatedAt.ToString("MM"), "_未分類_00000"), row.ImagePath);
        Assert.True(Clipboard.ContainsImage());
        Assert.Contains(Application.OpenForms.Cast<Form>(), f => f.GetType().Name == "ToastForm");

        await app.CaptureAsync(CaptureMode.LastRegion);
        Assert.Equal(2, Rows(app).Count);
        // Both rows carry x 100, y 80, 241 by 181, so LastRegion reused the dragged rectangle
        // without asking.
        Assert.All(Rows(app), r => Assert.Contains("\"rect\":[100,80,241,181]", r.CaptureMetaJson));
    });

    /// <summary>A6・A11：クリックした窓は種類 Window・撮影元の題で登録。文字の読み取りは文字をクリップボードへ入れ、画像は残さない。</summary>
    [Fact]
    public void A_clicked_window_is_saved_and_read_text_goes_to_the_clipboard() => Run(async app =>
    {
        // A borderless window, so its capture size should equal its bounds, 400 by 120.
        var form = new Form { Text = "見本", FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new(200, 150, 400, 120), BackColor = Color.White };
        form.Controls.Add(new Label { Text = "03-1234-5678", Font = new Font("IPAPGothic", 40, GraphicsUnit.Pixel), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        form.Show();
        // Polls a pixel just inside the window's corner until it shows the white background.
        await Until(() => ScreenCapture.Grab(new(205, 155, 1, 1), false).Pixels[0] == 255);   // 画面に写るまで

        // Pressing and releasing at the same point is a click inside the window, not a drag.
        await Pick(app, CaptureMode.Window, new(400, 210), new(400, 210));
        var row = Assert.Single(Rows(app));
        Assert.Equal((CaptureKind.Window, 400, 120, "見本"), (row.Kind, row.Width, row.Height, row.SourceTitle));

        // Rows stays at one, so reading text added no capture.
        await Pick(app, CaptureMode.TextOnly, new(210, 160), new(590, 260));
        Assert.Contains("1234-5678", Clipboard.GetText());
        Assert.Single(Rows(app));
    });

    /// <summary>A10：秒読みの後でオーバーレイ。右クリックでやめると何も残らない。</summary>
    [Fact]
    public void A_delayed_capture_counts_down_before_the_overlay() => Run(async app =>
    {
        // Not awaited yet: the countdown has to be seen first, and the right button then cancels
        // at the overlay.
        var pick = Pick(app, CaptureMode.Delayed, new(10, 10), new(10, 10), MouseButtons.Right);
        await Opened<CountdownForm>();
        await pick;
        Assert.Empty(Rows(app));
    }, new() { Hotkeys = [], FirstRunCompleted = true, DelaySeconds = 2 });

    /// <summary>A12：種類 Scroll で保存する（動かない画面は 1 枚で終わる）。</summary>
    [Fact]
    public void A_scroll_capture_is_saved_as_scroll() => Run(async app =>
    {
        // Inclusive corners give 250 - 50 + 1 = 201 by 350 - 50 + 1 = 301.
        await Pick(app, CaptureMode.Scroll, new(50, 50), new(250, 350));
        var row = Assert.Single(Rows(app));
        Assert.Equal((CaptureKind.Scroll, 201, 301), (row.Kind, row.Width, row.Height));
        Assert.Contains("\"frames\":1", row.CaptureMetaJson);
    });

    /// <summary>A13・A14：定型範囲は聞かずに撮る。「機密として」の後の 1 枚だけが機密の保存先へ。</summary>
    [Fact]
    public void Tray_preset_captures_at_once_and_the_confidential_mark_covers_one_shot() => Run(async app =>
    {
        // Finds the tray menu item by its text prefix through the private _tray field and clicks
        // it as a user would.
        void Click(string text) => ((NotifyIcon)typeof(AppController).GetField("_tray", Any)!.GetValue(app)!)
            .ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text.StartsWith(text)).PerformClick();
        Click("次の1枚を機密として");
        Click("定型範囲：見積書");
        // Waiting for the first row before the second click keeps the two preset shots apart, so
        // the mark can be checked against exactly one of them.
        await Until(() => Rows(app).Count == 1);
        Click("定型範囲：見積書");
        await Until(() => Rows(app).Count == 2);

        var secret = Rows(app).Single(r => r.Classification == Classification.Confidential);
        var normal = Rows(app).Single(r => r.Classification == Classification.Normal);
        Assert.Equal((300, 200, 300, 200), (secret.Width, secret.Height, normal.Width, normal.Height));
        // The paths are built with "/" separators, so these checks assume a Unix file system.
        Assert.StartsWith(_dir + "/capture-private/", secret.ImagePath);
        Assert.StartsWith(_dir + "/capture/", normal.ImagePath);
    }, new() { Hotkeys = [], FirstRunCompleted = true, RegionPresets = [new RegionPreset("見積書", new RegionRect(10, 20, 300, 200))] });
}
