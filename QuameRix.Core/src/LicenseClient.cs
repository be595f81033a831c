using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace QuameRix.Core;

/// <summary>Any server-reported failure: `{"error": "<code>"}`, plus (when present) the
/// other fields of the same object, used to personalise the message (deviceName on a
/// device-limit refusal).</summary>
public sealed class LicenseException : Exception
{
    public LicenseException(string code, IReadOnlyDictionary<string, string> info) : base(code) =>
        (Code, Info) = (code, info);

    public string Code { get; }
    public IReadOnlyDictionary<string, string> Info { get; }

    /// <summary>The failure message for this code, in the user's language.</summary>
    public string Message(string language) => Code switch
    {
        "invalid_serial" => Strings.Get("lic.err.invalid", language),
        "device_limit" when Info.TryGetValue("deviceName", out var name) && name.Length > 0
            => Strings.Format("lic.err.deviceLimitNamed", language, name),
        "device_limit" => Strings.Get("lic.err.deviceLimit", language),
        "inactive" => Strings.Get("lic.err.inactive", language),
        "move_limit" => Strings.Format("lic.err.moveLimit", language, Info.GetValueOrDefault("retryAfterDays", "30")),
        "not_this_device" => Strings.Get("lic.err.notThisDevice", language),
        "network" => Strings.Get("lic.err.network", language),
        "processor" => Strings.Get("lic.err.processor", language),
        "revoked" or "suspended" => Strings.Get("lic.paused", language),
        "access_denied" => Strings.Get("acct.err.denied", language),
        "expired_token" => Strings.Get("acct.err.expired", language),
        // "server" and anything this build doesn't know yet
        _ => Strings.Get("lic.err.generic", language)
    };
}

/// <summary>
/// The three licensing calls (activate, refresh, deactivate), all speaking one JSON
/// envelope:
///
/// { "ok": true, ...result }  or  { "ok": false, "error": "<code>" }
///
/// Stateless about secrets: the CALLER owns the license key, device id, device name and
/// app version, and supplies them per call; this class holds no persistence and no key.
/// Constructed with an <see cref="HttpClient"/> and base <see cref="Uri"/> (tests inject a
/// stub). Failures surface as <see cref="LicenseException"/>.
/// </summary>
public sealed class LicenseClient
{
    private readonly HttpClient http;
    private readonly Uri api;

    /// <param name="http">Injected so tests supply a stub; the app passes one shared instance.</param>
    /// <param name="api">Base URL, normally <see cref="LicenseConfig.Api"/>; null uses it.</param>
    public LicenseClient(HttpClient http, Uri? api = null)
    {
        this.http = http;
        this.api = api ?? LicenseConfig.Api;
    }

    // ── transport: one POST with a 20s budget, and the envelope unwrapped. Transport
    // failures surface as "network", an unreadable answer as "server", and a refusal
    // as the server's own error code. ──

    async Task<JsonObject> Post(string path, object body, CancellationToken token)
    {
        // The linked source adds the 20-second cap on top of the caller's token; whichever fires
        // first cancels the request.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        HttpResponseMessage response;
        try
        {
            response = await http.PostAsJsonAsync(new Uri(api, path), body, timeout.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !token.IsCancellationRequested)
        {
            throw new LicenseException("network", new Dictionary<string, string>());
        }
        using (response)
        {
            JsonObject? envelope = null;
            try
            {
                // The body is read with the caller's token, not the 20-second one, so the read has
                // no timeout of its own.
                envelope = JsonNode.Parse(await response.Content.ReadAsStringAsync(token)) as JsonObject;
            }
            catch (JsonException) { }
            if (envelope == null)
                throw new LicenseException("server", new Dictionary<string, string>());
            // An "ok" that is missing, false or null counts as a refusal. If "ok" is not a
            // boolean, GetValue throws InvalidOperationException rather than LicenseException.
            if (envelope["ok"]?.GetValue<bool>() != true)
            {
                // Every other field is flattened to text, so numbers such as retryAfterDays reach
                // Message as strings.
                var info = envelope.Where(p => p.Key != "ok" && p.Key != "error")
                                         .ToDictionary(p => p.Key, p => p.Value?.ToString() ?? "");
                // A refusal that gives no "error" code is reported as "server".
                throw new LicenseException((string?)envelope["error"] ?? "server", info);
            }
            return envelope;
        }
    }

    static (string Token, Uri? Portal) Answer(JsonObject j)
    {
        // A success without a token is treated as a server fault, so callers never store an empty
        // token.
        var token = (string?)j["token"] ?? throw new LicenseException("server", new Dictionary<string, string>());
        // A portal link is kept only if it is an absolute https URI; anything else becomes null
        // and is not an error.
        var portal = Uri.TryCreate((string?)j["portal"], UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps ? u : null;
        return (token, portal);
    }

    public async Task<(string Token, Uri? Portal)> ActivateAsync(string serial, string deviceId,
                                                                 string deviceName, string version,
                                                                 CancellationToken token = default) =>
        Answer(await Post("activate", new { licenseKey = serial, deviceId, deviceName, appVersion = version }, token));

    public async Task<(string Token, Uri? Portal)> RefreshAsync(string serial, string deviceId,
                                                                CancellationToken token = default) =>
        Answer(await Post("refresh", new { licenseKey = serial, deviceId }, token));

    public async Task<(string Token, Uri? Portal)> RefreshByTokenAsync(string licenceToken, string deviceId,
                                                                       CancellationToken token = default) =>
        Answer(await Post("refresh", new { licenceToken, deviceId }, token));

    public async Task<int> DeactivateAsync(string serial, string deviceId, CancellationToken token = default) =>
        (int?)(await Post("deactivate", new { licenseKey = serial, deviceId }, token))["movesLeft"] ?? 0;
}
