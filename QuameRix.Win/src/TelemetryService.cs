/*
 * Wraps usage counts and crash reports, each kept in a JSON file under the data folder, behind one
 * HTTP transport and two gates. The gates are the user's ShareUsage setting, read fresh through
 * the settings delegate, and the environment check Live. Start records a session, then sends once
 * about 45 seconds later and hourly after that on a dispatcher timer; each send passes the current
 * ShareUsage down to both stores. Count feeds both stores, Report files an exception, and Dispose
 * stops the timer and releases the client.
 */
using System.Net.Http;
using System.Windows.Threading;
using QuameRix.Core;

namespace QuameRix.Win;

// Counts non-identifying usage (a random id, a platform, per-feature totals)
// and lets the user switch it off. CI builds never count.
internal sealed class TelemetryService : IDisposable
{
    /// <summary>
    /// A delegate rather than a snapshot, so a changed setting is seen on the next send or report
    /// without rebuilding the service.
    /// </summary>
    private readonly Func<UserSettings> settings;
    private readonly ITelemetryTransport transport;
    public UsageStats Usage { get; }
    // Crashes ride the same switch and transport.
    public CrashReports Crashes { get; }
    private readonly HttpClient http = new();
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromHours(1) };

    public TelemetryService(string dataFolder, Func<UserSettings> settings)
    {
        this.settings = settings;
        http.DefaultRequestHeaders.UserAgent.ParseAdd("QuameRix-Win/" + ActionRunner.Version);
        transport = new HttpTelemetryTransport(http);
        Usage = new UsageStats(Path.Combine(dataFolder, "usage.json"));
        Crashes = new CrashReports(Path.Combine(dataFolder, "crash-queue.json"));
    }

    /// <summary>
    /// True unless TORLEFEN_NO_TELEMETRY is exactly "1" or either CI variable is non-empty; CI=true
    /// turns it off, while TORLEFEN_NO_TELEMETRY=0 leaves it on.
    /// </summary>
    public static bool Live =>
        Environment.GetEnvironmentVariable("TORLEFEN_NO_TELEMETRY") != "1"
        && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CI"))
        && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GITHUB_ACTIONS"));

    /// <summary>
    /// Both the user's switch and the environment must allow it.
    /// </summary>
    private bool Enabled => settings().ShareUsage && Live;

    private static string Os => "Windows " + Environment.OSVersion.Version;

    // Paths in frames carry the account name.
    private static string[] Secrets => [Environment.UserName, Environment.MachineName, Environment.UserDomainName];

    public void Start()
    {
        Usage.SessionStarted();
        // The task is discarded; TickAsync catches and logs its own exceptions.
        timer.Tick += (_, _) => _ = TickAsync();
        timer.Start();
        // First send shortly after launch rather than an hour in.
        _ = Task.Delay(TimeSpan.FromSeconds(45)).ContinueWith(_ => TickAsync(), TaskScheduler.Default);
    }

    private async Task TickAsync()
    {
        try
        {
            // Only Live stops a tick here; ShareUsage is passed down, so the stores handle the
            // switched-off case themselves.
            if (!Live) return;
            var s = settings();
            await Usage.SendIfDueAsync(transport, s.ShareUsage, s.Language, ActionRunner.Version, Os).ConfigureAwait(false);
            await Crashes.FlushAsync(transport, s.ShareUsage).ConfigureAwait(false);
        }
        catch (Exception e) { Log.Write("Telemetry: " + e.GetType().Name); }
    }

    public void Count(string toolId)
    {
        Usage.Count(toolId);
        // Each tool use also goes into the crash trail, prefixed "tool:".
        Crashes.Trail("tool:" + toolId);
    }

    public void SwitchChanged(bool on)
    {
        if (!Live) return;
        // Not awaited; a faulted send is only logged, without the exception's details.
        Usage.SwitchChangedAsync(transport, on).ContinueWith(t =>
        {
            if (t.IsFaulted) Log.Write("Telemetry switch failed");
        }, TaskScheduler.Default);
    }

    public string Report(Exception error, bool fatal = false, string? reason = null)
    {
        var s = settings();
        // When disabled, null is passed instead of the transport; the returned string comes from
        // CrashReports.
        return Crashes.Report(error, Enabled, Enabled ? transport : null,
            s.Language, ActionRunner.Version, Os, fatal, reason, Secrets);
    }

    public void Dispose()
    {
        // The timer is stopped before the client it sends through is disposed.
        timer.Stop();
        http.Dispose();
    }
}
