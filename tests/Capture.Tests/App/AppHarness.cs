/*
 * Lets tests drive the real application in-process. Run starts a dedicated STA thread that
 * installs a Windows Forms synchronization context, pumps messages itself, and posts the test's
 * job through BeginInvoke, so the job and everything it awaits run on that UI thread. After the
 * job it waits for pending thumbnails, closes every form and exits the controller, which ends the
 * pump. Any exception is carried back to the test thread and rethrown there. Services builds the
 * same AppServices pieces by reflection, but rooted in the test's temporary folder.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Capture.App.Core;
using Capture.App.UI;
using Capture.Data;
using Capture.Storage;
using Capture.Workflow;
using Xunit;

namespace Capture.Tests.App;

/// <summary>アプリのテストの土台：一時フォルダで組んだ AppServices と、UI スレッドで動く AppController。</summary>
internal static class AppHarness
{
    /// <summary>
    /// Covers private and static members as well, because the harness and tests read private fields
    /// and call protected handlers.
    /// </summary>
    public const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    /// <summary>
    /// Checks done before each 100 ms delay, so an already true condition returns at once; after 90
    /// seconds it throws. Awaited on the UI thread, each check resumes there and may read UI state.
    /// </summary>
    public static async Task Until(Func<bool> done)
    {
        for (var sw = Stopwatch.StartNew(); !done(); await Task.Delay(100))
            if (sw.Elapsed > TimeSpan.FromSeconds(90)) throw new TimeoutException("待ちきれなかった");
    }

    /// <summary>Program.Main と同じく UI スレッドで AppController を動かし、job を流して終了する。modals を渡すと、
    /// モーダルの画面は型名を残して閉じる（個人情報の確認は［塗りつぶす］、ほかは［いいえ］）。</summary>
    public static void Run(string dir, Func<AppController, Task> job, AppSettings settings, List<string>? modals = null)
    {
        // Shared between the UI thread and the test thread; read only after Join, when the thread
        // has finished writing it.
        Exception? error = null;
        var thread = new Thread(() =>
        {
            try
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                // Mono の WindowsFormsSynchronizationContext は最初の UI スレッドの Control に送るので、ここへ付け替える（後で戻す）。
                var field = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", Any);
                var previous = field?.GetValue(null);
                // The control needs a handle before BeginInvoke can post to it, hence
                // CreateControl.
                using var invoke = new Control();
                invoke.CreateControl();
                field?.SetValue(null, invoke);
                AppLog.Initialize(Path.Combine(dir, "logs"));
                var app = new AppController(Services(dir, settings), background: true);
                var done = false;
                app.ThreadExit += (_, _) => done = true;
                // Ticks on the UI thread every 100 ms, and only when a modals list was given.
                using var closer = new System.Windows.Forms.Timer { Interval = 100, Enabled = modals is not null };
                closer.Tick += (_, _) =>
                {
                    foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    {
                        modals!.Add(f.GetType().Name);
                        // Setting DialogResult on a modal form ends its ShowDialog, so the code
                        // that opened it continues.
                        f.DialogResult = f is SensitiveReviewDialog ? DialogResult.OK : DialogResult.No;
                    }
                };
                invoke.BeginInvoke(new Action(async () =>
                {
                    try { await job(app); }
                    catch (Exception e) { error = e; }
                    var making = (HashSet<string>)typeof(ThumbnailCache).GetField("_pending", Any)!.GetValue(app.Services.Thumbnails)!;
                    await Until(() => making.Count == 0);   // 作りかけのサムネイル（一時フォルダを消す前に）
                    PreviewToast.CloseCurrent();
                    // ToList copies the list first, because closing forms changes
                    // Application.OpenForms while it is enumerated.
                    foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
                    // done is set only by ThreadExit, so the loop below ends once this raises it;
                    // otherwise Join gives up after three minutes.
                    app.ExitThread();
                }));
                // Application.Run(app) は終わりの WM_QUIT を最初の UI スレッドへ送る（Mono）ので、ここで回す。
                for (; !done; Thread.Sleep(10)) Application.DoEvents();
                field?.SetValue(null, previous);
            }
            catch (Exception e) { error ??= e; }
        }) { IsBackground = true };
        // Windows Forms and the clipboard need a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(TimeSpan.FromMinutes(3)), "3 分で終わらなかった " + error);
        // Rethrows with the original stack trace instead of a new one from here.
        if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>AppServices.Initialize と同じ部品を一時フォルダで組む（AppServices.Start は利用者のフォルダを使う）。</summary>
    public static AppServices Services(string dir, AppSettings settings)
    {
        // Properties are set in dependency order: Device before the self device row, both roots
        // before Saver, which takes their paths and library ids.
        var paths = new AppPaths(Path.Combine(dir, "app"));
        var fs = new WindowsFileSystem();
        var s = (AppServices)Activator.CreateInstance(typeof(AppServices), Any, null, [paths, settings, fs], null)!;
        void Set(string name, object value) => typeof(AppServices).GetProperty(name)!.SetValue(s, value);
        var db = LibraryDb.Open(paths.LibraryDb, s.SnapshotsDirectory);
        Set("Device", DeviceIdentity.Resolve(paths, fs, null, out _, out _));
        db.EnsureSelfDevice(s.Device.DeviceId, s.Device.DeviceCode, "pc");
        Set("UnclassifiedProjectId", db.EnsureUnclassifiedProject(DateTimeOffset.Now));
        // The error callback rethrows, so a root that cannot be set up fails the test instead of
        // being reported.
        RootInfo Root(string name, bool isProtected) => (RootInfo)typeof(AppServices).GetMethod("SetupRoot", Any)!
            .Invoke(s, [Path.Combine(dir, name), isProtected, db, DateTimeOffset.Now, (Action<Exception>)(e => throw e)])!;
        Set("NormalRoot", Root("capture", false));
        Set("ProtectedRoot", Root("capture-private", true));
        Set("Saver", new CaptureSaver(new SaveContext(new(s.NormalRoot.Path, s.NormalRoot.LibraryId),
            new(s.ProtectedRoot.Path, s.ProtectedRoot.LibraryId), s.Device.DeviceCode, paths, fs)));
        Set("Versions", new VersionWriter(paths, fs));
        Set("Library", new LibraryService(db, null));
        Set("Thumbnails", new ThumbnailCache(s.ThumbsDirectory));
        return s;
    }
}
