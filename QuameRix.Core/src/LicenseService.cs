using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;

namespace QuameRix.Core;

/// The app's license: the stored token, the serial it came from, the account portal and
/// the daily free allowance.
///
/// Stored keys (through ILicenseStore):
///         token    — the signed envelope issued at activation. While it verifies, Pro is on.
///         serial   — the key the user typed; lets "Deactivate" re-claim this machine without
///                    asking them to type it again.
///         portal   — where "Manage my account" points, as returned by the activation.
///         account  — the login email of an account-linked license; absent for a serial
///                    activation.
///         paused   — "1" once an activation was answered with suspended or revoked.
///         lastSeen — the latest time this machine has seen.
///         taste    — the day and the actions spent from the daily free allowance.
///
/// No network of its own — activation, sign-in and deactivation go through the clients
/// passed in.
public sealed class LicenseService : ILicenseGate
{
    public byte[] PublicKey { get; init; } = Key;
    static readonly byte[] Key = Convert.FromBase64String(
        "gPeC3xr5HUNxpbdMONMcCAYmbDeNxB70tcc0nwrZjkA=");

    readonly ILicenseStore ls;
    readonly string lt;
    readonly object gate = new();
    readonly Func<DateTimeOffset> now;
    DateTimeOffset? refreshFailedAt;

    public LicenseService(ILicenseStore store, string deviceId, Func<DateTimeOffset>? clock = null)
    {
        ls = store;
        lt = deviceId;
        now = clock ?? (() => DateTimeOffset.Now);
    }

    public string DeviceId => lt;

    /// <summary>Raised when the stored license bookkeeping changes.</summary>
    public event Action? Changed;

    public LicenseStatus Status
    {
        get
        {
            // One clock reading is used both to evaluate and to write lastSeen. The evaluator
            // receives the previously stored lastSeen, not this call's time.
            var now = this.now();
            DateTimeOffset? lastSeen = DateTimeOffset.TryParse(ls.Get("lastSeen"),
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var seen)
                ? seen : null;
            var status = LicenseEvaluator.Evaluate(ls.Get("token"), PublicKey, lt, now, lastSeen);
            // lastSeen is local bookkeeping: persist only a newer time.
            if (lastSeen is null || now > lastSeen)
                ls.Set("lastSeen", now.ToString("O", CultureInfo.InvariantCulture));
            return status;
        }
    }

    public bool IsPro => Status.IsPro;

    /// How long until the next refresh attempt: the time left to the token's refresh point,
    /// capped at <paramref name="every"/>. Once that point is close, a retry delay is used
    /// instead (<see cref="RetryAfterFailure"/> after a failed attempt).
    public TimeSpan NextRefreshIn(TimeSpan every)
    {
        var status = Status;
        // Only an Active license with a refresh point schedules early. Every other state waits the
        // full interval.
        var active = status.State == LicenseState.Active && status.RefreshAt is { } at
            ? at : (DateTimeOffset?)null;
        if (active is null) return every;
        var due = active.Value - now();
        // Example with every = 6h: due 3h gives 3h; due 30s gives the 1-minute retry, or 20
        // minutes after a failure. With every = 10min, the 20-minute retry is capped to 10
        // minutes.
        var retry = refreshFailedAt is not null
            ? RetryAfterFailure : TimeSpan.FromMinutes(1);
        if (retry > every) retry = every;
        // A due time that is past or very close never returns zero or less, so callers cannot
        // spin.
        if (due < retry) return retry;
        return due > every ? every : due;
    }

    /// <summary>How long a failed refresh pushes the next attempt back.</summary>
    public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(20);

    /// <summary>The key the user typed.</summary>
    public string? Serial => ls.Get("serial");

    /// <summary>Where "Manage my account" points; null when no absolute URL is stored.</summary>
    public Uri? Portal => Uri.TryCreate(ls.Get("portal"), UriKind.Absolute, out var u) ? u : null;

    // Persisted as "day|count"; an unreadable entry is a fresh day, not a lockout.
    FreeTaste Taste
    {
        get
        {
            var parts = ls.Get("taste")?.Split('|');
            // Anything other than exactly "day|number" reads as today with nothing used.
            return parts is [var day, var used] && int.TryParse(used, out var u)
                ? new FreeTaste(day, u)
                : new FreeTaste(FreeTaste.Today(now().LocalDateTime), 0);
        }
        set => ls.Set("taste", $"{value.Day}|{value.Used.ToString(CultureInfo.InvariantCulture)}");
    }

    /// <summary>The daily-action policy. Null keeps the shipped defaults.</summary>
    public PolicyService? Policy { get; set; }

    /// <summary>Current policy, or the shipped default when no policy service is set.</summary>
    public PolicyDocument CurrentPolicy => Policy?.Current ?? PolicyDocument.Default;

    /// <summary>Actions an unlicensed user may run per day.</summary>
    public int FreeActionsPerDay => CurrentPolicy.FreeDailyActions;

    /// <summary>Actions that still run for free this day. int.MaxValue while the
    /// policy declares it unlimited.</summary>
    public int TasteLeft => CurrentPolicy.FreeUnlimited ? int.MaxValue
        : Taste.Remaining(FreeActionsPerDay, now().LocalDateTime);

    /// <summary>Run this, upgrade, or wait.</summary>
    public GateVerdict Check(string actionId) =>
        PolicyGate.Decide(CurrentPolicy, actionId, IsPro, TasteLeft);

    public bool IsAllowed(string actionId) =>
        Check(actionId) == GateVerdict.Allowed;

    /// Whether the license is paused: an activation was answered with suspended/revoked,
    /// or the stored token itself says so.
    public bool IsPaused =>
        ls.Get("paused") == "1"
        || LicenseToken.Parse(ls.Get("token"), PublicKey) is { St: "suspended" or "revoked" };

    /// Take one action from the free allowance. Free actions, Pro and an unlimited policy
    /// spend nothing.
    public void Consume(string actionId)
    {
        // Pro is checked on every call through Status, which also updates lastSeen.
        if (LicenseConfig.Free.Contains(actionId) || IsPro || CurrentPolicy.FreeUnlimited)
            return;
        // The read and the write of the allowance share one lock, so two concurrent actions cannot
        // both spend the same unit. Changed is raised outside the lock.
        lock (gate) Taste = Taste.Consume(now().LocalDateTime);
        Changed?.Invoke();
    }

    /// Activate a serial, persisting the returned token when it verifies and is bound to
    /// this machine; otherwise throws LicenseException("server"). A suspended or revoked
    /// answer marks the license paused and is rethrown.
    public async Task ActivateAsync(LicenseClient client, string serial, string deviceName, string version, CancellationToken token = default)
    {
        // Trimmed before the call and before storing, so the later deactivation sends the same
        // serial the server accepted.
        serial = serial.Trim();
        string returned;
        Uri? portal;
        try
        {
            (returned, portal) = await client.ActivateAsync(serial, lt, deviceName, version, token);
        }
        catch (LicenseException x) when (x.Code is "suspended" or "revoked")
        {
            // The paused mark is written before rethrowing, so IsPaused reports it even though the
            // activation failed.
            lock (gate) ls.Set("paused", "1");
            Changed?.Invoke();
            throw;
        }
        // The server's token is stored only if it verifies under PublicKey and names this device.
        // Otherwise nothing is written, and the previous license stays.
        if (!IsOurs(returned)) throw new LicenseException("server", new Dictionary<string, string>());
        lock (gate)
        {
            ls.Set("token", returned);
            ls.Set("serial", serial);
            ls.Set("portal", portal?.ToString());
            // A successful activation clears any earlier pause. It also clears the account email,
            // because a serial activation is not account-linked.
            ls.Set("paused", null);
            ls.Set("account", null);
        }
        Changed?.Invoke();
    }

    /// Refresh the stored token with the server, by the token itself or else by the stored
    /// serial. The answer is kept only when it verifies and is bound to this machine, as in
    /// ActivateAsync; a suspended or revoked answer marks the license paused. A failure is
    /// rethrown and brings the next attempt to <see cref="RetryAfterFailure"/>.
    public async Task RefreshAsync(LicenseClient client, CancellationToken token = default)
    {
        var stored = ls.Get("token");
        var serial = Serial;
        // Nothing was ever activated on this machine, so there is nothing to refresh.
        if (string.IsNullOrEmpty(stored) && string.IsNullOrEmpty(serial)) return;
        string returned;
        Uri? portal;
        try
        {
            (returned, portal) = !string.IsNullOrEmpty(stored)
                ? await client.RefreshByTokenAsync(stored, lt, token)
                : await client.RefreshAsync(serial!, lt, token);
            if (!IsOurs(returned)) throw new LicenseException("server", new Dictionary<string, string>());
        }
        catch (LicenseException x) when (x.Code is "suspended" or "revoked")
        {
            refreshFailedAt = null;
            lock (gate) ls.Set("paused", "1");
            Changed?.Invoke();
            return;
        }
        catch (LicenseException)
        {
            refreshFailedAt = now();
            throw;
        }
        refreshFailedAt = null;
        lock (gate)
        {
            ls.Set("token", returned);
            if (portal is not null) ls.Set("portal", portal.ToString());
            ls.Set("paused", null);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Null when the token does not parse or verify. A token issued for another device id is
    /// rejected here, not stored.
    /// </summary>
    bool IsOurs(string token) => LicenseToken.Parse(token, PublicKey) is { } t && t.Did == lt;

    /// The login email of an account-linked license; null for serial activations.
    public string? AccountEmail => ls.Get("account");

    /// The device sign-in: polls <paramref name="client"/> with the started device code until
    /// the sign-in is approved, denied or expired. An approval persists the token the same
    /// way a serial activation does, plus the account email, which is returned. Network
    /// failures during a poll are retried. The wait between polls goes through
    /// <paramref name="wait"/> (default: Task.Delay).
    public async Task<string> SignInWithDeviceAsync(
        AccountClient client, DeviceStart start,
        Func<TimeSpan, CancellationToken, Task>? wait = null, CancellationToken cancel = default)
    {
        wait ??= Task.Delay;
        var interval = start.Interval;
        var deadline = now() + start.ExpiresIn;
        while (true)
        {
            // The deadline is checked before each wait. A sign-in can still poll once just after
            // expiry if the wait crosses it.
            cancel.ThrowIfCancellationRequested();
            if (now() >= deadline) throw new LicenseException("expired_token", new Dictionary<string, string>());
            // The first poll happens only after one interval has passed.
            await wait(interval, cancel);
            PollResult result;
            try { result = await client.PollAsync(start.DeviceCode, lt, cancel); }
            catch (LicenseException x) when (x.Code == "network") { continue; }
            switch (result.State)
            {
                case PollState.Pending: continue;
                // Each slow_down adds 5 seconds for good: 5s becomes 10s, then 15s.
                case PollState.SlowDown: interval += TimeSpan.FromSeconds(5); continue;
                case PollState.Denied: throw new LicenseException("access_denied", new Dictionary<string, string>());
                case PollState.Expired: throw new LicenseException("expired_token", new Dictionary<string, string>());
            }
            // Only Approved falls through the switch. Its token is checked like an activation's
            // token before anything is stored.
            if (!IsOurs(result.Token!)) throw new LicenseException("server", new Dictionary<string, string>());
            // An empty string instead of null keeps the account key present, which marks the
            // license as account-linked.
            var email = result.Email ?? "";
            lock (gate)
            {
                ls.Set("token", result.Token);
                ls.Set("serial", result.Serial);
                ls.Set("portal", result.Portal?.ToString());
                ls.Set("account", email);
                ls.Set("paused", null);
            }
            Changed?.Invoke();
            return email;
        }
    }

    /// Sign out of an account: the stored token and its bindings are removed. The feature
    /// taste is deliberately kept — it is a daily allowance, not an account.
    public void SignOut()
    {
        lock (gate)
        {
            // The taste key is left alone, so signing out does not reset the day's free count.
            ls.Set("token", null);
            ls.Set("serial", null);
            ls.Set("portal", null);
            ls.Set("account", null);
            ls.Set("paused", null);
        }
        Changed?.Invoke();
    }

    /// Deactivate THIS machine with the stored serial, clear the local license state, and
    /// return the device count the portal reports.
    public async Task<int> DeactivateAsync(LicenseClient client, CancellationToken token = default)
    {
        // Without a stored serial there is nothing to deactivate with, and nothing is cleared.
        var serial = Serial ?? throw new LicenseException("invalid_serial", new Dictionary<string, string>());
        // Local state is cleared only after the server call returns. If it throws, the token,
        // serial and portal stay.
        var removed = await client.DeactivateAsync(serial, lt, token);
        lock (gate)
        {
            ls.Set("token", null);
            ls.Set("serial", null);
            ls.Set("portal", null);
            ls.Set("account", null);
        }
        Changed?.Invoke();
        return removed;
    }
}
