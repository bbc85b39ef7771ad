/*
 * Keeps one running copy of the app per session and starts its tray controller. The first process
 * takes a named mutex, installs crash handlers, starts the services and runs the controller as the
 * message loop. A later launch instead forwards its arguments over a named pipe and exits; the
 * pipe name contains the user name and session id. A background thread in the first process serves
 * that pipe and hands each accepted message to the controller.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Text;
using Capture.App.Core;
using Capture.App.UI;
using Capture.Storage;

namespace Capture.App;

internal static class Program {
    private const string MutexName = "Local\\CaptureApp-SingleInstance";
    private static readonly string PipeName = $"CaptureApp-{Environment.UserName}-{Process.GetCurrentProcess().SessionId}";
    private static AppController? _controller;
    private static bool _reported;
    public static Icon AppIcon { get; private set; } = SystemIcons.Application;

    [STAThread]
    private static int Main(string[] args) {
        // Passing true requests ownership at once; created is false when another process already
        // made the mutex, and then that copy gets a 1500 ms connection wait.
        using var mutex = new Mutex(true, MutexName, out var created);
        if (!created) {
            SendToRunningInstance(args, 1500);
            return 0;
        }
        // Mono shares no named mutex between processes, so a copy already running there is found
        // by its pipe instead.
        if (Type.GetType("Mono.Runtime") is not null && SendToRunningInstance(args, 0)) return 0;
        // Reached only when no other copy answered, so an exit request simply ends this launch
        // without starting anything.
        if (args.Contains("--exit", StringComparer.OrdinalIgnoreCase)) return 0;

        AppDomain.CurrentDomain.UnhandledException += (_, e) => Report(e.ExceptionObject as Exception, "UnhandledException", fatal: true);
        Application.ThreadException += (_, e) => Report(e.Exception, "ThreadException", fatal: false);
        // Sends UI-thread exceptions to ThreadException instead of ending the process; it has to
        // be set before any window is created.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        TaskScheduler.UnobservedTaskException += (_, e) => {
            AppLog.Error("task", "未処理のタスク例外", e.Exception);
            e.SetObserved();
        };
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        // Installs the WinForms context before services and the controller are built, so
        // continuations started from here come back to this thread.
        if (SynchronizationContext.Current is not WindowsFormsSynchronizationContext) {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }
        try {
            // A missing or unreadable executable leaves the default application icon in place.
            AppIcon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath) ?? SystemIcons.Application;
        } catch (Exception ex) when (ex is ArgumentException or IOException) { }

        var sw = Stopwatch.StartNew();
        AppServices services;
        try { services = AppServices.Start(); }
        catch (Exception ex) { Report(ex, "Startup", fatal: true); return 1; }
        Application.SetColorMode(Theme.Resolve(services.Settings.Theme).IsDark ? SystemColorMode.Dark : SystemColorMode.Classic);

        var background = args.Contains("--background", StringComparer.OrdinalIgnoreCase);
        _controller = new AppController(services, background);
        AppLog.Perf("startup", sw.Elapsed.TotalMilliseconds, background ? "background" : "library");
        AppLog.Memory("startup");

        StartPipeServer();
        // A background launch ignores any other arguments.
        if (args.Length != 0 && !background) _controller.HandleCommandLine(args);
        Application.Run(_controller);
        return 0;
    }

    private static bool SendToRunningInstance(string[] args, int timeout) {
        try {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits up to timeout ms. Failures are ignored, and the second process still returns 0.
            pipe.Connect(timeout);
            // A bare launch is sent as "--library". Arguments are joined with newlines, so an
            // argument that contains a newline arrives as several lines.
            pipe.Write(Encoding.UTF8.GetBytes(string.Join('\n', args.Length == 0 ? new[] { "--library" } : args)));
            return true;
        } catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException) { return false; }
    }

    private static void StartPipeServer() {
        new Thread(() => {
            while (true) {
                try {
                    // Each pass serves one client: it allows a single server instance and reads
                    // until the client closes its end.
                    using var pipe = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.In,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.None);
                    pipe.WaitForConnection();
                    using var buf = new MemoryStream();
                    pipe.CopyTo(buf);
                    var lines = Encoding.UTF8.GetString(buf.ToArray())
                        .Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    // Oversized messages are dropped silently, for example nine arguments, or one
                    // argument of 64 characters.
                    if (lines.Length <= 8 && lines.All(static a => a.Length < 64)) {
                        // This runs on the pipe thread, not the UI thread.
                        _controller?.HandleCommandLine(lines);
                    }
                } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ObjectDisposedException) {
                    // The pause stops a tight retry loop when creating or reading the pipe keeps
                    // failing.
                    Thread.Sleep(500);
                }
            }
        }) { IsBackground = true, Name = "CaptureApp-Pipe" }.Start();
    }

    /// <summary>
    /// Every exception is logged, but only one dialog is shown at a time.
    /// </summary>
    private static void Report(Exception? ex, string phase, bool fatal) {
        if (ex is null) return;
        AppLog.Error("crash", phase, ex);
        if (_reported) return;
        _reported = true;
        try {
            MessageBox.Show(
                (fatal ? "エラーが発生したため終了します。" : "エラーが発生しました。")
                + $"\n\n{ex.Message}\n\n詳しい内容は {AppPaths.Default().Logs} に記録しました。撮影済みの画像は保存されています。",
                "Capture",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        } catch (Exception) {
        } finally {
            // A non-fatal report clears the flag once its dialog closes, so a later error can show
            // a dialog again. A fatal one leaves the flag set, which blocks further dialogs until
            // the exit.
            _reported = fatal;
        }
        if (fatal) Environment.Exit(1);
    }
}
