using System.Windows;
using QuameRix.Core;

namespace QuameRix.Win;

/// <summary>
/// Where every petal, tray "run again", orb tool and orb download ends: one action at a time,
/// behind the licence gate, with its options asked for when it needs them, then handed to
/// FileProcessor, the download client or the share sheet. The outcome goes to the wheel when
/// there is one, and outputs to a toast.
/// </summary>
internal sealed class ActionRunner : IDisposable
{
    /// <summary>The program's version in three parts, as Settings → About shows it.</summary>
    public static string Version { get; } = typeof(ActionRunner).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    private readonly Func<UserSettings> settings;
    private readonly Action<UserSettings> save;
    private readonly RecentStore recent;
    private readonly LicenseService license;
    private readonly Func<Window?> owner;
    private readonly WindowsPdfRasterizer rasterizer = new();
    private readonly WindowsOcrEngine ocr = new();
    private ShareService? share;
    /// <summary>Set while an action runs; a second run meanwhile is refused as busy.</summary>
    private CancellationTokenSource? running;

    public ActionRunner(Func<UserSettings> settings, Action<UserSettings> save, RecentStore recent,
        LicenseService license, Func<Window?> owner)
    {
        this.settings = settings;
        this.save = save;
        this.recent = recent;
        this.license = license;
        this.owner = owner;
    }

    /// <summary>Called with the id of each action that ran to the end.</summary>
    public Action<string>? Counted { get; set; }

    /// <summary>
    /// The wheel's execute delegate. RunAsync reports its own errors, so the task is discarded.
    /// </summary>
    public void Run(ToolAction action, WheelPayload payload, WheelWindow wheel) => _ = RunAsync(action, payload, wheel);

    /// <summary>
    /// Runs one action on the UI thread's terms: dialogs and the outcome stay on it, and only
    /// FileProcessor's work moves to the thread pool. Options given by the caller (a recent
    /// entry's) are used as they are; otherwise an action that needs input asks for it.
    /// </summary>
    public async Task RunAsync(ToolAction action, WheelPayload payload, WheelWindow? wheel = null,
        IReadOnlyDictionary<string, string>? options = null)
    {
        var s = settings();
        var lang = s.Language;
        string L(string key) => Strings.Get(key, lang);
        if (running is not null)
        {
            Fail(wheel, lang, L("busy"));
            return;
        }
        switch (license.Check(action.Id))
        {
            case GateVerdict.Killed:
                Fail(wheel, lang, L("feature.off"));
                return;
            case GateVerdict.Locked:
                Fail(wheel, lang, L("lic.locked"));
                return;
            case GateVerdict.NoFreeActionsLeft:
                // The wheel has no button, so the way to Pro comes as a toast beside it.
                wheel?.Finish(false, L("pro-required"));
                ResultToast.ShowAction(lang, L("pro-required"), L("pro.activateNow"), () => App.Instance?.OpenSettings("pro"));
                return;
        }

        using var cts = new CancellationTokenSource();
        running = cts;
        if (action.AppHandled)
        {
            wheel?.Dismiss();
            wheel = null;
        }
        // A click on the wheel's core while the action runs asks for cancellation. The handler is
        // removed in finally, so a click after the run never reaches a disposed source.
        Action cancel = cts.Cancel;
        if (wheel is not null) wheel.CancelRequested += cancel;
        var download = action.Id.StartsWith("dl.", StringComparison.Ordinal);
        string[] files = [.. payload.Files];
        try
        {
            if (options is null && action.NeedsInput)
            {
                options = Ask(action, files, s);
                // A cancelled dialog ends the run quietly.
                if (options is null)
                {
                    wheel?.Dismiss();
                    return;
                }
            }
            // Progress<T> is created here on the UI thread, so its reports reach the wheel there.
            IProgress<double>? progress = wheel is { } shown ? new Progress<double>(f => shown.SetProgress(f)) : null;
            IReadOnlyList<string> outputs = [];
            string? note = null;
            if (download)
            {
                // The download folder is the user's choice, or Downloads when none is set.
                var folder = s.DownloadFolder is { Length: > 0 } chosen ? chosen : Native.DownloadsFolder();
                using var client = new DownloadClient(Version, lang);
                outputs = await client.RunAsync(DownloadActions.Kind(action.Id), payload.Link!, folder, progress, cts.Token);
                note = L("dl.saved");
            }
            else if (action.Id is "share" or "nearby")
            {
                // Nearby sharing is a target inside the Windows share sheet, so it is pointed out
                // before the sheet opens.
                if (action.Id == "nearby") ResultToast.ShowMessage(lang, L("share-hint"));
                share ??= new ShareService(owner()!);
                await share.ShowAsync(files);
            }
            else if (action.Id == "copy-path")
            {
                Clipboard.SetText(string.Join(Environment.NewLine, files));
                note = L("copied");
            }
            else
            {
                var naming = new OutputNaming(s.OutputFolder);
                // FileProcessor works synchronously in places and the platform codecs block on
                // WinRT calls, so it runs on the thread pool, never on the dispatcher.
                var result = await Task.Run(() => new FileProcessor(license, rasterizer, ocr)
                    .RunAsync(action.Id, files, naming, options, progress, cts.Token));
                if (action.Id == "copy-text") Clipboard.SetText(result.Text!);
                outputs = result.Outputs;
                if (result.NoteKey is { } key) note = Strings.Format(key, lang, result.NoteArgs?.ToArray<object>() ?? []);
            }

            license.Consume(action.Id);
            Counted?.Invoke(action.Id);
            recent.Add(new RecentEntry(DateTime.Now, action.Id, files, outputs,
                options ?? new Dictionary<string, string>(), payload.Link));
            wheel?.Finish(true, note);
            // The toast carries the way to the outputs, and the note when no wheel showed it.
            if (outputs.Count > 0 || (wheel is null && note is not null)) ResultToast.ShowResult(lang, outputs, note);
        }
        catch (OperationCanceledException)
        {
            // A stopped download says so; any other stopped run closes, like a cancelled dialog.
            if (download) Fail(wheel, lang, L("dl.cancelled"));
            else wheel?.Dismiss();
        }
        catch (DownloadException e)
        {
            Fail(wheel, lang, e.Text);
        }
        catch (ActionException e)
        {
            Fail(wheel, lang, L(e.Key));
        }
        catch (InvalidDataException e) when (Strings.Has(e.Message))
        {
            Fail(wheel, lang, L(e.Message));
        }
        catch (PlatformNotSupportedException e)
        {
            Fail(wheel, lang, e.Message);
        }
        catch (Exception e)
        {
            Log.Write($"Action {action.Id}: {e}");
            Fail(wheel, lang, L("failed"));
        }
        finally
        {
            if (wheel is not null) wheel.CancelRequested -= cancel;
            running = null;
        }
    }

    /// <summary>
    /// Asks for the action's input: its editor over the first image, or its options dialog seeded
    /// with the last values. Accepted values are kept in LastOptions; null when cancelled.
    /// </summary>
    private Dictionary<string, string>? Ask(ToolAction action, string[] files, UserSettings s)
    {
        Dictionary<string, string> values;
        if (action.Editor != EditorKind.None)
        {
            var editor = new EditorWindow(s.Language, action.Editor, files[0], files.Length);
            if (editor.ShowDialog() != true) return null;
            values = editor.Values;
        }
        else
        {
            var dialog = new OptionsWindow(s.Language, action, s.LastOptions.GetValueOrDefault(action.Id) ?? [], files.Length);
            if (dialog.ShowDialog() != true) return null;
            values = dialog.Values;
        }
        s.LastOptions[action.Id] = values;
        save(s);
        return values;
    }

    /// <summary>A refusal or a failure: on the wheel when there is one, otherwise as an error toast.</summary>
    private static void Fail(WheelWindow? wheel, string language, string message)
    {
        if (wheel is not null) wheel.Finish(false, message);
        else ResultToast.ShowMessage(language, message, ResultToast.Kind.Error, Strings.Get("failed", language));
    }

    /// <summary>
    /// The download manager's queued jobs pass the same licence gate, under the id their recent
    /// entries use.
    /// </summary>
    public bool AllowDownload() => license.Check("dm") == GateVerdict.Allowed;

    public void DownloadFinished() => license.Consume("dm");

    public void Dispose()
    {
        running?.Cancel();
        share?.Dispose();
    }
}
