using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace QuameRix.Core;

/// <summary>
/// Crash reports. Each one gets a short random code, which the user is shown and the log keeps.
/// When the user allows it, the report is queued in a json file and posted to <c>endpoint</c>
/// (by default <c>v1/telemetry/crash</c> on <see cref="LicenseConfig.Root" />). A report holds the
/// code, the error's type, message and frames (without file paths), the last breadcrumbs, whether
/// it was fatal and why, and the version, platform and language; every secret passed in (user,
/// machine and domain names) is scrubbed out of its text.
/// </summary>
public sealed class CrashReports
{
    private const int TrailLength = 10;
    private readonly string path;
    private readonly Uri endpoint;
    private readonly List<string> queue;
    private readonly Queue<string> trail = new();

    public CrashReports(string path, Uri? endpoint = null)
    {
        this.path = path;
        this.endpoint = endpoint ?? new Uri(LicenseConfig.Root, "v1/telemetry/crash");
        queue = SettingsStore.Read<List<string>>(path) ?? [];
    }

    /// <summary>Keeps the last few breadcrumbs, which go with the next report.</summary>
    public void Trail(string crumb)
    {
        lock (queue)
        {
            trail.Enqueue(crumb);
            if (trail.Count > TrailLength) trail.Dequeue();
        }
    }

    /// <summary>The report's code. The report is queued only when enabled, and sent right away (in
    /// the background) when a transport is given.</summary>
    public string Report(Exception error, bool enabled, ITelemetryTransport? transport, string language, string version,
        string os, bool fatal, string? reason, string[] secrets)
    {
        var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
        if (!enabled) return code;
        // Longest first, so a machine name that holds the user name is scrubbed whole.
        string Scrub(string text) => secrets.Where(s => !string.IsNullOrEmpty(s)).OrderByDescending(s => s.Length)
            .Aggregate(text, (t, s) => t.Replace(s, "***", StringComparison.OrdinalIgnoreCase));
        lock (queue)
        {
            queue.Add(JsonSerializer.Serialize(new
            {
                code, fatal, reason = reason is null ? null : Scrub(reason), version, platform = os, language,
                error = Scrub($"{error.GetType().FullName}: {error.Message}\n{new StackTrace(error, false)}"),
                trail = trail.Select(Scrub).ToArray(),
            }));
            SettingsStore.Write(path, queue);
        }
        if (transport is not null) _ = FlushAsync(transport, enabled);
        return code;
    }

    /// <summary>Posts every queued report, one at a time, and drops each one answered with a 2xx.</summary>
    public async Task FlushAsync(ITelemetryTransport transport, bool enabled)
    {
        if (!enabled) return;
        string[] pending;
        lock (queue) pending = queue.ToArray();
        foreach (var json in pending)
        {
            if (await transport.PostAsync(endpoint, json).ConfigureAwait(false) is >= 200 and < 300)
            {
                lock (queue)
                {
                    queue.Remove(json);
                    SettingsStore.Write(path, queue);
                }
            }
        }
    }
}
