using System.Text.Json;

namespace QuameRix.Core;

/// <summary>
/// Usage counts, kept in a json file: a random install id, the number of sessions and per-feature
/// totals. Once a day, and only when the user allows it, the id, the platform and the totals are
/// posted to <c>endpoint</c> (by default <c>v1/telemetry/usage</c> on
/// <see cref="LicenseConfig.Root" />), and nothing else; the totals start again from zero only
/// once the post is answered with a 2xx, and until then each hourly tick tries again.
/// </summary>
public sealed class UsageStats
{
    private readonly string path;
    private readonly Uri endpoint;
    private readonly State state;

    public UsageStats(string path, Uri? endpoint = null)
    {
        this.path = path;
        this.endpoint = endpoint ?? new Uri(LicenseConfig.Root, "v1/telemetry/usage");
        state = SettingsStore.Read<State>(path) ?? new State();
    }

    public void SessionStarted()
    {
        lock (state)
        {
            state.Sessions++;
            SettingsStore.Write(path, state);
        }
    }

    public void Count(string toolId)
    {
        lock (state)
        {
            state.Counts[toolId] = state.Counts.GetValueOrDefault(toolId) + 1;
            SettingsStore.Write(path, state);
        }
    }

    /// <summary>A random id, made on first use and kept. It is also the install's update bucket
    /// (<see cref="UpdateLogic.Bucket" />).</summary>
    public string InstallId()
    {
        lock (state)
        {
            if (string.IsNullOrEmpty(state.Id))
            {
                state.Id = Guid.NewGuid().ToString("N");
                SettingsStore.Write(path, state);
            }
            return state.Id;
        }
    }

    /// <summary>Posts the totals when enabled and a day has passed since the last accepted post.
    /// The language and version are not sent.</summary>
    public async Task SendIfDueAsync(ITelemetryTransport transport, bool enabled, string language, string version, string os)
    {
        int sessions;
        Dictionary<string, int> counts;
        lock (state)
        {
            if (!enabled || DateTime.UtcNow - state.LastSent < TimeSpan.FromDays(1)) return;
            sessions = state.Sessions;
            counts = new(state.Counts);
        }
        var json = JsonSerializer.Serialize(new { id = InstallId(), platform = os, sessions, counts });
        if (await transport.PostAsync(endpoint, json).ConfigureAwait(false) is not (>= 200 and < 300)) return;
        lock (state)
        {
            // What was counted while the post was on its way stays for the next one.
            state.Sessions -= sessions;
            foreach (var (tool, n) in counts)
                if ((state.Counts[tool] -= n) == 0) state.Counts.Remove(tool);
            state.LastSent = DateTime.UtcNow;
            SettingsStore.Write(path, state);
        }
    }

    /// <summary>Reports the user turning sharing on or off: the id and the switch, nothing else. A
    /// post that is not accepted faults the task, which the caller logs.</summary>
    public async Task SwitchChangedAsync(ITelemetryTransport transport, bool on)
    {
        if (await transport.PostAsync(endpoint, JsonSerializer.Serialize(new { id = InstallId(), on })).ConfigureAwait(false) is not (>= 200 and < 300))
            throw new HttpRequestException("Telemetry switch not accepted");
    }

    private sealed class State
    {
        public string Id { get; set; } = "";
        public int Sessions { get; set; }
        public Dictionary<string, int> Counts { get; set; } = new();
        public DateTime LastSent { get; set; }
    }
}
