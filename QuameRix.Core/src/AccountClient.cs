using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuameRix.Core;

/// Transport for the account device sign-in: starts a device code at the portal and polls
/// it. The HttpClient is passed in, so its transport settings are the caller's.
public sealed class AccountClient
{
    HttpClient http;
    readonly Uri root;

    /// `root` defaults to LicenseConfig.Root.
    public AccountClient(HttpClient http, Uri? root = null)
    {
        this.http = http;
        this.root = root ?? LicenseConfig.Root;
    }

    /// The verification page, with the code pre-filled.
    public static Uri LinkPage(string userCode) =>
        new("https://portal.example/account/link?code=" +
            Uri.EscapeDataString(userCode));

    /// POSTs a JSON body to a path under the root, with a 20-second timeout. An unparseable
    /// reply reads as an empty object; a transport failure or timeout is a "network" refusal.
    async Task<(int Status, JsonObject Body)> Post(string path, object body, CancellationToken cancel)
    {
        try
        {
            // The timeout is linked to the caller's token, so either one cancels the request.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            using var response = await http.PostAsJsonAsync(new Uri(root, path), body, timeout.Token);
            JsonObject? parsed = null;
            try
            {
                var text = await response.Content.ReadAsStringAsync(timeout.Token);
                // A reply that is valid JSON but not an object, such as an array or a number, also
                // becomes the empty object.
                parsed = JsonNode.Parse(text) as JsonObject;
            }
            catch (JsonException) { }
            // Non-2xx statuses are returned, not thrown, so callers can read the error body.
            return ((int)response.StatusCode, parsed ?? new JsonObject());
        }
        catch (Exception x) when ((x is HttpRequestException or TaskCanceledException) && !cancel.IsCancellationRequested)
        {
            throw new LicenseException("network", new Dictionary<string, string>());
        }
    }

    /// Start a sign-in at the portal. A refusal throws the portal's error code ("server" when
    /// none). The verify page is used only when it is an https page on the portal's domain;
    /// otherwise LinkPage is opened.
    public async Task<DeviceStart> StartAsync(
        string deviceId, string deviceName, string version, CancellationToken cancel = default)
    {
        var (status, body) = await Post("v1/account/device/start",
            new { deviceId, deviceName, platform = "win", version }, cancel);
        var userCode = (string?)body["userCode"];
        var deviceCode = (string?)body["deviceCode"];
        // A 2xx answer still counts as refused when ok is false or either code is missing.
        if (status < 200 || status >= 300 || (bool?)body["ok"] == false ||
            string.IsNullOrEmpty(userCode) || string.IsNullOrEmpty(deviceCode))
            throw new LicenseException((string?)body["error"] ?? "server", new Dictionary<string, string>());
        // The host must be exactly the portal domain or a subdomain of it. Any other host, or
        // plain http, falls back to the locally built link page.
        var verifyUrl = Uri.TryCreate((string?)body["verifyUrl"], UriKind.Absolute, out var parsed)
            && parsed.Scheme == Uri.UriSchemeHttps
            && (parsed.Host == "portal.example"
                || parsed.Host.EndsWith(".portal.example", StringComparison.OrdinalIgnoreCase))
            ? parsed : LinkPage(userCode);
        return new DeviceStart(userCode, verifyUrl, deviceCode,
            TimeSpan.FromSeconds(Math.Clamp(ReadPositiveInt(body["interval"], 5), 1, 60)),
            TimeSpan.FromSeconds(Math.Clamp(ReadPositiveInt(body["expiresIn"], 600), 30, 3600)));
    }

    /// One poll of the sign-in. A 2xx with a token is an approval; otherwise the error or
    /// status names the state. An unknown code is Pending on a 5xx and a refusal otherwise.
    public async Task<PollResult> PollAsync(string deviceCode, string deviceId, CancellationToken cancel = default)
    {
        var (status, body) = await Post("v1/account/device/poll",
            new { deviceCode, deviceId }, cancel);
        // error takes precedence over status when both are present.
        var code = (string?)body["error"] ?? (string?)body["status"];
        var token = (string?)body["token"];
        // A 2xx without a token is not an approval. It is decided by its code below.
        if (status >= 200 && status < 300 && !string.IsNullOrEmpty(token))
        {
            var portal = Uri.TryCreate((string?)body["portal"], UriKind.Absolute, out var p)
                && p.Scheme == Uri.UriSchemeHttps ? p : null;
            return new PollResult(PollState.Approved, token, (string?)body["email"],
                (string?)body["serial"], portal);
        }
        switch (code)
        {
            case "authorization_pending":
            case "pending":
                return new PollResult(PollState.Pending);
            case "slow_down":
                return new PollResult(PollState.SlowDown);
            case "access_denied":
            case "denied":
                return new PollResult(PollState.Denied);
            case "expired":
            case "expired_token":
                return new PollResult(PollState.Expired);
            default:
                // An unrecognised code on a 5xx is treated as pending, so a server outage keeps
                // the sign-in polling until the deadline.
                if (status >= 500) return new PollResult(PollState.Pending);
                throw new LicenseException(code ?? "server", new Dictionary<string, string>());
        }
    }

    /// A positive integer from a JSON value, or the fallback.
    internal static int ReadPositiveInt(JsonNode? n, int fallback) =>
        n is JsonValue v && v.TryGetValue<int>(out var value) && value > 0 ? value : fallback;
}

/// A started device sign-in: the code the user confirms, the page to open, and the polling
/// schedule.
public sealed record DeviceStart(string UserCode, Uri VerifyUrl, string DeviceCode,
    TimeSpan Interval, TimeSpan ExpiresIn);

/// One poll's outcome; the token, email, serial and portal are set only on approval.
public sealed record PollResult(PollState State, string? Token = null, string? Email = null,
    string? Serial = null, Uri? Portal = null);
