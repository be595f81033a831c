/*
 * Wraps a DownloadManager stored in downloads.json and connects it to the tray app. Jobs reach Add
 * from the windows, the protocol link, a per-user named pipe fed by second launches, and a
 * clipboard listener. Manager events are moved onto the UI dispatcher, where a completed job goes
 * to the recent list and a toast, and a finished queue runs its after-queue action. A 20-second
 * timer keeps activeQueues current, and Manager.QueueAllowed reads that set. Apply syncs
 * connections, protocol registration and the catcher with the settings; Dispose stops the pipe
 * loop, the timer, the catcher and the manager.
 */
using System.Net.Http;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using QuameRix.Core;
using Microsoft.Win32;

namespace QuameRix.Win;

/// <summary>The tray's download half: downloads.json, the clipboard catcher, the
/// protocol registration and single-instance handoff, queues and the after-queue list.</summary>
sealed class DownloadCenter : IDisposable
{
    /// <summary>
    /// Both Forward and ListenAsync add the user name to this, so each Windows user talks to their
    /// own instance.
    /// </summary>
    public const string PipeName = "QuameRix.Downloads";
    /// <summary>
    /// WM_CLIPBOARDUPDATE, the message AddClipboardFormatListener sends to the hidden clipboard
    /// window.
    /// </summary>
    const int WmClipboardUpdate = 0x031D;
    readonly App app;
    /// <summary>
    /// The 25-second lookback that Schedule uses on a queue's first tick is longer than this
    /// interval, so an edge in the first interval is still seen.
    /// </summary>
    readonly DispatcherTimer scheduler = new() { Interval = TimeSpan.FromSeconds(20) };
    HwndSource? clipboardWindow;
    /// <summary>
    /// The last link the catcher offered; a repeated clipboard update with the same link gives no
    /// second toast.
    /// </summary>
    string lastCopied = "";
    /// <summary>The queues the scheduler has allowed to run right now — a queue with a schedule
    /// only runs inside its window; the Main queue always runs.</summary>
    readonly HashSet<string> activeQueues = [DownloadManager.MainQueue];
    DownloadsWindow? window;
    readonly CancellationTokenSource stop = new();
    /// <summary>
    /// The time of each queue's previous Schedule pass; NextStart and NextStop are asked from here,
    /// so a start or stop edge is acted on in one tick only.
    /// </summary>
    readonly Dictionary<string, DateTime> lastTick = [];

    public DownloadCenter(App app)
    {
        this.app = app;
        // ResolveAsync becomes the manager's resolver callback; it reads job.ApiKind with a
        // null-forgiving Value, so it assumes the job carries an ApiKind.
        Manager = new(Path.Combine(App.DataFolder, "downloads.json"), null,
            "QuameRix-Win/" + ActionRunner.Version, ResolveAsync) { Connections = app.Settings.Connections };
        // BeginInvoke queues the handler on the UI dispatcher, so list listeners, Completed and
        // QueueDone run on the UI thread whichever thread raises the event.
        Manager.Changed += job => app.Dispatcher.BeginInvoke(() =>
        {
            ListChanged?.Invoke();
            if (job.State == JobState.Completed) Completed(job);
        });
        Manager.QueueFinished += queue => app.Dispatcher.BeginInvoke(() => QueueDone(queue));
        // A queue may start jobs only when it is in activeQueues and the action runner also allows
        // downloading.
        Manager.QueueAllowed = q => activeQueues.Contains(q.Name) && app.Runner.AllowDownload();
        scheduler.Tick += (_, _) => Schedule();
        scheduler.Start();
        // A scheduled queue waits for its window to open.
        foreach (var queue in Manager.Queues.Where(q => q.Schedule != null)) activeQueues.Remove(queue.Name);
        // The task is discarded; the pipe loop runs until Dispose cancels stop.
        _ = ListenAsync(stop.Token);
        Apply(app.Settings);
    }

    public DownloadManager Manager { get; }
    public event Action? ListChanged;

    /// <summary>Registers the catcher, protocol and catches up the running state with the
    /// current Settings — called on startup and after every Settings change.</summary>
    public void Apply(UserSettings settings)
    {
        Manager.Connections = settings.Connections;
        try
        {
            // These are per-user registry writes; a failure is logged and the catcher setting is
            // still applied below.
            if (settings.RegisterProtocol) RegisterProtocol(); else UnregisterProtocol();
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or SecurityException)
        { Log.Write("Protocol registration: " + e.Message); }
        SetCatcher(settings.ClipboardCatcher);
    }

    /// <summary>
    /// A null or empty DownloadFolder setting falls back to the system Downloads folder.
    /// </summary>
    public string Folder => app.Settings.DownloadFolder is { Length: > 0 } folder ? folder : Native.DownloadsFolder();

    async Task<(string Url, string? FileName)> ResolveAsync(DownloadJob job, CancellationToken token)
    {
        using var client = new DownloadClient(ActionRunner.Version, app.Settings.Language);
        // Only the first resolved entry is used for the job.
        return (await client.ResolveAsync(job.ApiKind!.Value, job.Url, token))[0];
    }

    /// <summary>A new job — from the Downloads window, the main window, the protocol, the
    /// clipboard catcher or the extension. In manual queues it only waits.</summary>
    public DownloadJob Add(string url, DownloadKind? kind, string? queue = null, bool start = true)
    {
        var job = Manager.Add(url, Folder, app.Settings.CategoryFolders, kind, queue ?? DownloadManager.MainQueue);
        // Starting puts the job's queue into activeQueues, so a scheduled queue then runs outside
        // its window until its next stop edge; with start false the job waits until the queue is
        // active.
        if (start) { activeQueues.Add(job.Queue); Pump(); }
        ListChanged?.Invoke();
        return job;
    }

    public void Pump() => Manager.Pump();

    /// <summary>One entry per episode of a playlist, in the Main queue.</summary>
    public async Task<int> AddPlaylistAsync(string link, DownloadKind kind, CancellationToken token)
    {
        using var client = new DownloadClient(ActionRunner.Version, app.Settings.Language);
        var (title, entries) = await client.ListAsync(link, token);
        // Each entry goes to the Main queue; an empty playlist adds nothing but still shows the
        // toast with a count of 0.
        foreach (var (url, _) in entries) Manager.Add(url, Folder, app.Settings.CategoryFolders, kind, DownloadManager.MainQueue);
        activeQueues.Add(DownloadManager.MainQueue);
        Pump();
        ListChanged?.Invoke();
        ResultToast.ShowMessage(app.Settings.Language,
            Strings.Format("dm.playlist.added", app.Settings.Language, entries.Count, title is { Length: > 0 } t ? t : link));
        return entries.Count;
    }

    void Completed(DownloadJob job)
    {
        app.Runner.DownloadFinished();
        app.Recent.Add(new(DateTime.Now, "dm", [], [job.FinalPath], new Dictionary<string, string>(), job.Url));
        // The toast appears when the Downloads window is not open or is not the active window.
        if (window is not { IsActive: true })
            ResultToast.ShowResult(app.Settings.Language, [job.FinalPath], Strings.Get("dm.done", app.Settings.Language));
    }

    public void ShowWindow()
    {
        if (window != null)
        {
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            // Borderless maximized window: Activate() flashes the taskbar but does not always
            // raise it above the maximized main window — a topmost toggle does.
            window.Activate();
            window.Topmost = true;
            window.Topmost = false;
            return;
        }
        window = new(app, this);
        // Clearing the reference makes the next ShowWindow create a fresh window.
        window.Closed += (_, _) => window = null;
        window.Show();
    }

    // ----------------------------------------------------------------- queues and the schedule

    /// <summary>Every 20 seconds: queues whose window opens/closes switch; jobs still
    /// downloading past their queue's stop time pause at the chunk boundary.</summary>
    void Schedule()
    {
        var now = DateTime.Now;
        foreach (var queue in Manager.Queues.ToList())
        {
            if (queue.Schedule is not { } schedule) continue;
            // Example: a window that opens at 02:00, last tick 01:59:50, now 02:00:10.
            // NextStart(last) is 02:00, which is no later than now, so the queue is activated and
            // its paused jobs resume.
            var last = lastTick.GetValueOrDefault(queue.Name, now.AddSeconds(-25));
            if (schedule.NextStart(last) is { } start && start <= now)
            {
                activeQueues.Add(queue.Name);
                foreach (var job in Manager.Jobs.Where(j => j.Queue == queue.Name && j.State == JobState.Paused))
                    Manager.Resume(job);
            }
            // The stop check comes after the start check, so when both edges fall between two
            // ticks the queue ends up inactive.
            if (schedule.NextStop(last) is { } end && end <= now)
            {
                activeQueues.Remove(queue.Name);
                // Running jobs of the queue are collected into a list before any of them is
                // paused.
                foreach (var job in Manager.Jobs.Where(j => j.Queue == queue.Name && Manager.IsRunning(j)).ToList())
                    Manager.Pause(job);
            }
            lastTick[queue.Name] = now;
        }
        // Pumping here lets jobs in newly activated queues start without waiting for another
        // event.
        Pump();
    }

    void QueueDone(DownloadQueue queue)
    {
        // A queue without a schedule does nothing when it finishes.
        var after = queue.Schedule?.After ?? AfterQueue.Nothing;
        Log.Write($"Queue {queue.Name} finished; after = {after}");
        switch (after)
        {
            case AfterQueue.Nothing: break;
            case AfterQueue.Sleep:
                // The first argument false asks for sleep, not hibernation.
                SetSuspendState(false, false, false);
                break;
            case AfterQueue.Shutdown:
                // 60-second window with a cancel button: shutdown /a aborts it.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("shutdown.exe")
                { UseShellExecute = false, CreateNoWindow = true, ArgumentList = { "/s", "/t", "60" } });
                ResultToast.ShowAction(app.Settings.Language, Strings.Get("dm.shutdownSoon", app.Settings.Language),
                    Strings.Get("dm.cancelShutdown", app.Settings.Language),
                    () => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("shutdown.exe")
                    { UseShellExecute = false, CreateNoWindow = true, ArgumentList = { "/a" } }));
                break;
            case AfterQueue.ExitApp:
                app.Shutdown();
                break;
        }
    }

    [DllImport("powrprof.dll")]
    static extern bool SetSuspendState(bool hibernate, bool force, bool disableWake);

    // ----------------------------------------------------------------- the protocol link

    [DllImport("user32.dll")]
    static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll")]
    static extern bool AllowSetForegroundWindow(int processId);

    /// <summary>HKCU\Software\Classes\quamerix → this EXE. Unregisters itself the
    /// moment the settings switch goes off.</summary>
    static void RegisterProtocol()
    {
        // A missing process path throws IOException, which Apply catches and logs.
        var exe = Environment.ProcessPath ?? throw new IOException("No executable path");
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\quamerix")!;
        key.SetValue("", "URL:QuameRix");
        key.SetValue("URL Protocol", "");
        using (var icon = key.CreateSubKey("DefaultIcon")!) icon.SetValue("", $"\"{exe}\",0");
        using var command = key.CreateSubKey(@"shell\open\command")!;
        // "%1" passes the whole link as one quoted argument, which HandleArguments then parses.
        command.SetValue("", $"\"{exe}\" \"%1\"");
    }

    /// <summary>
    /// The false argument makes a missing key a no-op instead of an error.
    /// </summary>
    static void UnregisterProtocol() => Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\quamerix", false);

    [DllImport("user32.dll")]
    static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

    // ----------------------------------------------------------------- single instance

    /// <summary>A second launch hands its arguments to the running one.</summary>
    public static bool Forward(string[] args)
    {
        try
        {
            // -1 is ASFW_ANY, which lets the receiving instance bring its window to the front.
            AllowSetForegroundWindow(-1);
            using var pipe = new NamedPipeClientStream(".", $"{PipeName}.{Environment.UserName}", PipeDirection.Out);
            // If no instance accepts within 2 seconds, Connect throws TimeoutException and Forward
            // returns false.
            pipe.Connect(2000);
            using var writer = new StreamWriter(pipe);
            // Arguments are joined with newlines; ListenAsync splits them again and drops empty
            // entries.
            writer.Write(string.Join("\n", args));
            writer.Flush();
            return true;
        }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException) { return false; }
    }

    async Task ListenAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream($"{PipeName}.{Environment.UserName}",
                    PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(token);
                using var reader = new StreamReader(pipe);
                var text = await reader.ReadToEndAsync(token);
                // A message over 4096 characters is dropped silently and the loop waits for the
                // next connection.
                if (text.Length > 4096) continue;
                await app.Dispatcher.InvokeAsync(() =>
                {
                    var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    HandleArguments(lines);
                });
            }
            catch (OperationCanceledException) { break; }
            catch (IOException e) { Log.Write("Pipe: " + e.Message); await Task.Delay(500); }
        }
    }

    public void HandleArguments(IEnumerable<string> args)
    {
        foreach (var arg in args)
        {
            // "--show" only raises the Downloads window.
            if (arg == "--show") { ShowWindow(); continue; }
            // Parse returns null for anything it does not accept; only rejected links that start
            // with "quamerix:" are logged, and other arguments are skipped silently.
            var link = ProtocolLink.Parse(arg);
            if (link == null)
            {
                if (arg.StartsWith("quamerix:", StringComparison.OrdinalIgnoreCase))
                    Log.Write("Rejected protocol link");
                continue;
            }
            var (url, kind) = link.Value;
            // The job goes to the Main queue and starts at once.
            Add(url, kind);
            ShowWindow();
            ResultToast.ShowMessage(app.Settings.Language, url, ResultToast.Kind.Success, Strings.Get("dm.added", app.Settings.Language));
        }
    }

    // ----------------------------------------------------------------- the clipboard catcher

    void SetCatcher(bool on)
    {
        if (on && clipboardWindow == null)
        {
            clipboardWindow = new(new HwndSourceParameters("QuameRix.Clipboard")
            { ParentWindow = new(-3) /* HWND_MESSAGE */, WindowStyle = 0 /* WS_OVERLAPPED */ });
            clipboardWindow.AddHook(ClipboardHook);
            AddClipboardFormatListener(clipboardWindow.Handle);
        }
        else if (!on && clipboardWindow != null)
        {
            RemoveClipboardFormatListener(clipboardWindow.Handle);
            clipboardWindow.Dispose();
            clipboardWindow = null;
        }
    }

    nint ClipboardHook(nint hwnd, int msg, nint w, nint l, ref bool handled)
    {
        // Every other message passes through unhandled.
        if (msg != WmClipboardUpdate) return 0;
        // The clipboard is read later on the dispatcher, not inside the window hook.
        app.Dispatcher.BeginInvoke(() =>
        {
            try
            {
                if (!Clipboard.ContainsText()) return;
                var link = Links.Extract(Clipboard.GetText());
                // The same link copied twice in a row is ignored.
                if (link == null || link == lastCopied) return;
                lastCopied = link;
                // A link from the platform list catches even without the format knowing it;
                // anything else catches by its category.
                if (Categories.Of(new Uri(link).AbsolutePath) == Category.General && Links.Service(link).Length == 0)
                    return;
                // A link matching a known service is added as Video; any other link gets no kind.
                DownloadKind? kind = Links.Service(link).Length > 0 ? DownloadKind.Video : null;
                // Nothing is added unless the user takes the toast's action.
                ResultToast.ShowAction(app.Settings.Language, link,
                    Strings.Get("dm.catcher.offer", app.Settings.Language),
                    () => Add(link, kind));
            }
            catch (System.Runtime.InteropServices.ExternalException) { /* clipboard busy */ }
        });
        return 0;
    }

    public void Dispose()
    {
        // Cancelling stop ends the pipe loop before the catcher window and the manager are torn
        // down.
        stop.Cancel();
        scheduler.Stop();
        SetCatcher(false);
        Manager.Dispose();
    }
}
