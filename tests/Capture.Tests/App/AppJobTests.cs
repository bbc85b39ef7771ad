using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Capture.App.Core;
using Capture.App.UI;
using Capture.Data;
using Capture.Domain;
using Capture.Storage;
using Capture.Workflow;
using Xunit;

namespace Capture.Tests.App;

/// <summary>
/// A1–A4・A7・A8・A10・A27：起動・転送・終了は CaptureApp.exe を一時 HOME で動かし、撮影は AppController を UI スレッドで動かして、
/// 利用者と同じ入口（引数・トレイの項目・オーバーレイへのマウス）から通す。X の画面（Xvfb）が要る。
/// </summary>
public sealed class AppJobTests : IDisposable
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    static readonly TimeSpan Patience = TimeSpan.FromSeconds(90);
    readonly string _dir = Path.Combine(Path.GetTempPath(), "capture-jobs-" + Guid.NewGuid().ToString("N"));
    readonly List<Process> _started = [];

    public void Dispose()
    {
        foreach (var p in _started) { if (!p.HasExited) p.Kill(); p.Dispose(); }
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    static async Task Until(Func<bool> done)
    {
        for (var sw = Stopwatch.StartNew(); !done(); await Task.Delay(100))
            if (sw.Elapsed > Patience) throw new TimeoutException("待ちきれなかった");
    }

    // ---- 起動・転送・終了（CaptureApp.exe そのもの） ----------------------------

    string Home => Path.Combine(_dir, "home");
    string AppBase => Path.Combine(Home, ".local", "share", "CaptureApp");
    string Read(string pattern) => Directory.Exists(Path.Combine(AppBase, "logs"))
        ? string.Concat(Directory.GetFiles(Path.Combine(AppBase, "logs"), pattern).OrderBy(f => f).Select(File.ReadAllText)) : "";
    static bool LibraryShown => ScreenCapture.Windows(ScreenCapture.VirtualScreen()).Any(w => w.Title.StartsWith("ライブラリ"));

    Process Launch(params string[] args)
    {
        var tmp = Directory.CreateDirectory(Path.Combine(_dir, "tmp")).FullName;
        var psi = new ProcessStartInfo("mono", $"\"{typeof(AppController).Assembly.Location}\" {string.Join(" ", args)}") { UseShellExecute = false };
        (psi.EnvironmentVariables["HOME"], psi.EnvironmentVariables["USER"], psi.EnvironmentVariables["TMPDIR"]) = (Home, "jobs", tmp);
        psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
        var p = Process.Start(psi)!;
        _started.Add(p);
        return p;
    }

    /// <summary>動いているコピーの受け口（名前付きパイプ）ができてから 2 つ目を起動して引数を渡す。2 つ目は 0 で終わる。</summary>
    async Task Forward(params string[] args)
    {
        await Until(() => Directory.GetFiles(Path.Combine(_dir, "tmp"), "CoreFxPipe_CaptureApp-*").Length > 0);
        var second = Launch(args);
        Assert.True(second.WaitForExit((int)Patience.TotalMilliseconds));
        Assert.Equal(0, second.ExitCode);
    }

    async Task Exit(Process first)
    {
        await Forward("--exit");
        Assert.True(first.WaitForExit((int)Patience.TotalMilliseconds));
        Assert.Equal(0, first.ExitCode);
    }

    /// <summary>A1・A4：引数なしの起動でライブラリが開き、ホットキーが登録され、初回の案内が出る。2 つ目の --exit で終わる。</summary>
    [Fact]
    public async Task Start_opens_the_library_with_hotkeys_and_exit_from_a_second_copy_ends_it()
    {
        Directory.CreateDirectory(Home);
        var first = Launch();
        await Until(() => LibraryShown);
        Assert.Contains("[hotkey] Capture = ", Read("app-*.log"));
        Assert.Contains("[notify] Capture を起動しました", Read("app-*.log"));

        await Exit(first);
        await Until(() => !LibraryShown);
        Assert.Contains("[app] 終了", Read("app-*.log"));
    }

    /// <summary>A2・A3・A7：--background は窓を出さない。2 つ目の「--capture full」を受けて、カーソルの画面を撮って登録する。</summary>
    [Fact]
    public async Task A_background_copy_shows_nothing_and_captures_the_screen_a_second_start_asks_for()
    {
        Directory.CreateDirectory(Home);
        var first = Launch("--background");
        await Forward("--capture", "full");
        await Until(() => Read("perf-*.csv").Contains(",capture,"));
        Assert.False(LibraryShown);
        await Exit(first);

        using var db = LibraryDb.Open(Path.Combine(AppBase, "data", "library.db"), Path.Combine(_dir, "snap"));
        var row = Assert.Single(db.Query(new LibraryQuery()));
        Assert.Equal((CaptureKind.Full, 1280, 800), (row.Kind, row.Width, row.Height));
        Assert.StartsWith(Path.Combine(Home, "capture", row.CreatedAt.ToString("yyyy"), row.CreatedAt.ToString("MM"), "_未分類_00000"), row.ImagePath);
        Assert.True(File.Exists(row.ImagePath));
    }

    /// <summary>A8・A27：保存先が使えないと「すべての画面」は退避先に保存され、次の起動で保存先と書きかけ（.partial）を知らせる。</summary>
    [Fact]
    public async Task An_unusable_root_keeps_the_shot_in_the_fallback_folder_and_the_next_start_reports_leftovers()
    {
        Directory.CreateDirectory(AppBase);
        File.WriteAllText(Path.Combine(Home, "blocker"), "");
        SettingsStore.Update(AppBase, new AppSettings(), s => s with { NormalRootPath = Path.Combine(Home, "blocker", "capture"), FirstRunCompleted = true }, false);

        var first = Launch("--background");
        await Forward("--capture", "all");
        await Until(() => Read("perf-*.csv").Contains(",capture,"));
        await Exit(first);
        using (var png = Image.FromFile(Assert.Single(Directory.GetFiles(Path.Combine(AppBase, "fallback"), "*.png", SearchOption.AllDirectories))))
            Assert.Equal(new Size(1280, 800), png.Size);

        File.WriteAllText(Path.Combine(AppBase, "staging", "interrupted.partial"), "");
        var again = Launch("--background");
        await Until(() => Read("app-*.log").Contains("退避中の画像 1 件"));
        await Exit(again);
        var secondStart = Read("app-*.log").Split(["[app] 終了"], StringSplitOptions.None)[1];
        Assert.Equal(2, secondStart.Split('\n').Count(l => l.TrimEnd().EndsWith("[notify] Capture")));   // 保存先・書きかけ
    }

    // ---- 撮影（AppController を一時フォルダのサービスで） ------------------------

    /// <summary>Program.Main と同じく UI スレッドで AppController を動かし、その上で job を流して終了する。</summary>
    void Run(Func<AppController, Task> job, AppSettings? settings = null)
    {
        Exception? error = null;
        var thread = new Thread(() =>
        {
            try
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                // Mono の WindowsFormsSynchronizationContext は最初のスレッドの Control に送るので、このスレッドのものに付け替える。
                using var invoke = new Control();
                invoke.CreateControl();
                typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", Any | BindingFlags.Static)?.SetValue(null, invoke);
                AppLog.Initialize(Path.Combine(_dir, "logs"));
                var app = new AppController(Services(settings ?? new() { Hotkeys = [], FirstRunCompleted = true }), background: true);
                SynchronizationContext.Current!.Post(async _ =>
                {
                    try { await job(app); }
                    catch (Exception e) { error = e; }
                    finally { foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close(); app.ExitThread(); }
                }, null);
                Application.Run(app);
            }
            catch (Exception e) { error ??= e; }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(TimeSpan.FromMinutes(3)), "3 分で終わらなかった");
        if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>起動時（AppServices.Initialize）と同じ部品を、一時フォルダの保存先 2 つで組む。</summary>
    AppServices Services(AppSettings settings)
    {
        var paths = new AppPaths(Path.Combine(_dir, "app"));
        var fs = new WindowsFileSystem();
        var s = (AppServices)Activator.CreateInstance(typeof(AppServices), Any, null, [paths, settings, fs], null)!;
        void Set(string name, object value) => typeof(AppServices).GetProperty(name)!.SetValue(s, value);
        var db = LibraryDb.Open(paths.LibraryDb, s.SnapshotsDirectory);
        Set(nameof(AppServices.Device), DeviceIdentity.Resolve(paths, fs, null, out _, out _));
        db.EnsureSelfDevice(s.Device.DeviceId, s.Device.DeviceCode, "pc");
        Set(nameof(AppServices.UnclassifiedProjectId), db.EnsureUnclassifiedProject(DateTimeOffset.Now));
        RootInfo Root(string name, bool isProtected) => (RootInfo)typeof(AppServices).GetMethod("SetupRoot", Any)!
            .Invoke(s, [Path.Combine(_dir, name), isProtected, db, DateTimeOffset.Now, (Action<Exception>)(e => throw e)])!;
        Set(nameof(AppServices.NormalRoot), Root("capture", false));
        Set(nameof(AppServices.ProtectedRoot), Root("capture-private", true));
        Set(nameof(AppServices.Saver), new CaptureSaver(new SaveContext(new(s.NormalRoot.Path, s.NormalRoot.LibraryId),
            new(s.ProtectedRoot.Path, s.ProtectedRoot.LibraryId), s.Device.DeviceCode, paths, fs)));
        Set(nameof(AppServices.Library), new LibraryService(db, null));
        Set(nameof(AppServices.Thumbnails), new ThumbnailCache(s.ThumbsDirectory));
        return s;
    }

    static IReadOnlyList<CaptureRow> Rows(AppController app) => app.Services.Library.Read(db => db.Query(new LibraryQuery()), []);

    /// <summary>撮影を次のメッセージで始める（オーバーレイはモーダルなので、その間もこちらの待ちが回る）。</summary>
    static Task Begin(AppController app, CaptureMode mode)
    {
        var started = new TaskCompletionSource<Task>();
        SynchronizationContext.Current!.Post(_ => started.SetResult(app.CaptureAsync(mode)), null);
        return started.Task.Unwrap();
    }

    static async Task<T> Opened<T>() where T : Form
    {
        await Until(() => Application.OpenForms.OfType<T>().Any());
        return Application.OpenForms.OfType<T>().First();
    }

    /// <summary>オーバーレイが受けるマウス（押す・動かす・離す。Xvfb の仮想画面は 0,0 から）。</summary>
    static void Mouse(Form f, MouseButtons button, Point from, Point to)
    {
        void Send(string name, MouseButtons b, Point p) => typeof(Control).GetMethod(name, Any)!.Invoke(f, [new MouseEventArgs(b, 1, p.X, p.Y, 0)]);
        Send("OnMouseDown", button, from);
        Send("OnMouseMove", MouseButtons.None, to);
        Send("OnMouseUp", button, to);
    }

    /// <summary>A10：遅延撮影は秒読みが終わってからオーバーレイを開く。右クリックでやめると何も残らない。</summary>
    [Fact]
    public void A_delayed_capture_counts_down_before_the_overlay() => Run(async app =>
    {
        var capture = Begin(app, CaptureMode.Delayed);
        await Opened<CountdownForm>();
        var overlay = await Opened<OverlayForm>();
        Assert.Empty(Application.OpenForms.OfType<CountdownForm>());
        Mouse(overlay, MouseButtons.Right, new(10, 10), new(10, 10));
        await capture;
        Assert.Empty(Rows(app));
    }, new() { Hotkeys = [], FirstRunCompleted = true, DelaySeconds = 2 });
}
