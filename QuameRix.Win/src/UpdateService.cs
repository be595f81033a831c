/*
 * Checks for updates through Updater, which gets this client, an "updates" folder under the data
 * folder, an embedded public key and the endpoint. The service tracks the staged update in Pending
 * and hands it to the setup program. Start greets the user after a completed update, picks up an
 * update staged earlier and schedules checks. CheckAsync runs the check off the UI thread,
 * refreshes Pending and the menu, then shows a toast. Apply launches the setup at most once per
 * process, RestartNow applies and then shuts down, and nothing acts while Enabled is false.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Windows.Threading;
using QuameRix.Core;

namespace QuameRix.Win;

// Checks for, verifies and stages signed updates.
internal sealed class UpdateService : IDisposable
{
    private readonly App app;
    private readonly TelemetryService telemetry;
    private readonly Updater updater;
    /// <summary>
    /// Set once the setup has started, so a later Apply, such as one on quit after RestartNow, does
    /// not launch it again.
    /// </summary>
    private bool applied;

    public ReadyUpdate? Pending { get; private set; }

    // Off in CI and when the environment opts out.
    public static bool Enabled =>
        string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CI"))
        && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GITHUB_ACTIONS"))
        && Environment.GetEnvironmentVariable("TORLEFEN_NO_UPDATES") != "1";

    private static Uri Api => UpdateConfig.Api;

    /// <summary>
    /// Falls back to an empty array when Base64 returns null.
    /// </summary>
    private static byte[] PublicKey => UpdateLogic.Base64("eXB96Bz2WUFEzEXZe0WP3PNtGchrPmZ0i8XMU6QDzdg=") ?? [];

    private static TimeSpan FirstCheck => UpdateConfig.FirstCheck;

    /// <summary>
    /// Thirty minutes instead of HttpClient's 100-second default, as the same client serves all of
    /// Updater's requests.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(30) };
    private readonly DispatcherTimer timer = new();

    public UpdateService(App app, TelemetryService telemetry)
    {
        this.app = app;
        this.telemetry = telemetry;
        http.DefaultRequestHeaders.UserAgent.ParseAdd("QuameRix-Win/" + ActionRunner.Version);
        updater = new Updater(http, Path.Combine(App.DataFolder, "updates"), PublicKey, Api, ActionRunner.Version, Log.Write);
    }

    private string Lang => app.Settings.Language;

    public void Start()
    {
        if (!Enabled) return;
        // A non-null version means this is the first start after an update; it is logged and shown
        // as a success toast.
        if (updater.JustUpdated() is { } version)
        {
            Log.Write("Update: now on " + version);
            ResultToast.ShowMessage(Lang, Strings.Format("upd.done", Lang, version), ResultToast.Kind.Success);
        }

        // Picks up an update staged in an earlier run, so it can be applied before any new check.
        Pending = updater.Ready();

        // The first check comes after FirstCheck, then every CheckEvery.
        timer.Interval = FirstCheck;
        // The first tick switches the interval to CheckEvery, so only the first wait uses
        // FirstCheck.
        timer.Tick += async (_, _) => { timer.Interval = UpdateConfig.CheckEvery; await CheckAsync(false); };
        timer.Start();
    }

    // Manual checks say what happened, including the failures the silent
    // background check hides.
    public async Task CheckAsync(bool manual)
    {
        if (!Enabled)
        {
            if (manual) ResultToast.ShowMessage(Lang, Strings.Format("upd.latest", Lang, ActionRunner.Version));
            return;
        }

        // The bucket comes from the install id, so each install passes the same value on every
        // check.
        var bucket = UpdateLogic.Bucket(telemetry.Usage.InstallId());
        var lang = Lang;
        // Task.Run keeps the check off the dispatcher thread; the await resumes on the UI thread,
        // where Pending, the menu and the toasts are touched.
        var outcome = await Task.Run(() => updater.CheckAsync(bucket, lang));

        Pending = updater.Ready();
        app.RefreshMenu();

        // A mandatory update prompts even on a background check; otherwise only manual checks
        // report. An outcome of Ready with Pending null falls through to upd.later.
        if (Pending is { Mandatory: true } ready)
            ResultToast.ShowAction(Lang, Strings.Format("upd.mandatory", Lang, ready.Version), Strings.Get("upd.restartNow", Lang), RestartNow);
        else if (manual)
            ResultToast.ShowMessage(Lang, outcome switch
            {
                Updater.Outcome.UpToDate => Strings.Format("upd.latest", Lang, ActionRunner.Version),
                Updater.Outcome.Ready when Pending is not null => Strings.Format("upd.ready", Lang, Pending.Version),
                _ => Strings.Get("upd.later", Lang),
            });
    }

    public void RestartNow()
    {
        // Shuts down only if the setup really started; on false the app keeps running.
        if (Apply(relaunch: true)) app.Shutdown();
    }

    // Hand off to the setup and let the running app close.
    public bool Apply(bool relaunch)
    {
        // Returns false without acting when already applied, disabled, or nothing is staged.
        if (applied || !Enabled) return false;
        if (updater.Ready() is not { } ready) return false;
        try
        {
            // Marked before Process.Start, so the mark is set even if the launch then fails.
            updater.MarkApplying(ready);
            Process.Start(new ProcessStartInfo(ready.File, UpdateConfig.SetupArguments(relaunch))
            {
                // The setup runs as the signed-in user, without elevation.
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(ready.File),
            });
            // Set only after a successful start, so a failed launch can be tried again.
            applied = true;
            Log.Write("Update: installing " + ready.Version + (relaunch ? " and restarting" : " on quit"));
            return true;
        }
        // The file can be gone already.
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        { Log.Write("Update: could not start the setup: " + e.Message); return false; }
    }

    public void Dispose()
    {
        // The timer is stopped before the client that checks use is disposed.
        timer.Stop();
        http.Dispose();
    }
}
