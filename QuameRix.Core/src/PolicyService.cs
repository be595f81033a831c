using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuameRix.Core;

/// <summary>
/// The signed policy: plans, killed features, the minimum version and its message. It is
/// fetched from the service root, verified with the licence key, and kept in the licence
/// store under "policy", so the last good one holds offline.
///
/// Wire form, the licence token's own envelope: the unpadded base64url claims, a dot, and
/// the base64url Ed25519 signature over the first segment's text. The claims:
///
/// { "app": "quamerix-win", "rev": 3,
///   "plans": { "free": { "daily": 3, "features": { "ocr": false } }, "pro": { "daily": null } },
///   "killed": [ "cutout" ], "minVersion": "1.2.0", "messageAr": "…", "messageEn": "…",
///   "offlineGraceDays": 14, "refreshHours": 6 }
/// </summary>
public sealed class PolicyService
{
    private readonly ILicenseStore store;
    private readonly byte[] publicKey;
    private readonly string appVersion;
    private readonly Action<string> log;

    public PolicyService(ILicenseStore store, byte[] publicKey, string appVersion, Action<string> log)
    {
        this.store = store;
        this.publicKey = publicKey;
        this.appVersion = appVersion;
        this.log = log;
        Current = Parse(store.Get("policy")) ?? PolicyDocument.Default;
    }

    /// <summary>The stored, verified policy, else <see cref="PolicyDocument.Default"/>.</summary>
    public PolicyDocument Current { get; private set; }

    public event Action? Changed;

    /// <summary>
    /// Fetches root/v1/policy. A policy that fails to verify, a refusal or a network failure
    /// leaves Current as it was; only a verified policy is stored, and Changed is raised when
    /// it differs from the stored one.
    /// </summary>
    public async Task RefreshAsync(HttpClient http, Uri root)
    {
        string raw;
        try
        {
            using var response = await http.GetAsync(new Uri(root, "v1/policy?app=" + PolicyDocument.App
                + "&v=" + Uri.EscapeDataString(appVersion)));
            if (!response.IsSuccessStatusCode)
            {
                log("Policy: HTTP " + (int)response.StatusCode);
                return;
            }
            raw = (await response.Content.ReadAsStringAsync()).Trim();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            log("Policy: " + e.GetType().Name);
            return;
        }
        if (Parse(raw) is not { } policy)
        {
            log("Policy: not verified");
            return;
        }
        if (raw == store.Get("policy")) return;
        store.Set("policy", raw);
        Current = policy;
        Changed?.Invoke();
    }

    /// <summary>Verify-then-parse; null for anything that is not a verified policy of this app.</summary>
    private PolicyDocument? Parse(string? raw)
    {
        // The signature is checked before the claims are read, as for a licence token.
        var segments = raw?.Split('.');
        if (segments is not [var claims, var signature]) return null;
        try
        {
            if (LicenseToken.B64Url(signature) is not { Length: 64 } sig
                || !LicenseToken.Verifies(claims, sig, publicKey)
                || JsonNode.Parse(LicenseToken.B64Url(claims) ?? []) is not JsonObject o
                || (string?)o["app"] != PolicyDocument.App) return null;
            var plans = new Dictionary<string, PlanPolicy>();
            foreach (var (name, node) in o["plans"] as JsonObject ?? [])
            {
                var features = new Dictionary<string, bool>();
                foreach (var (id, flag) in node?["features"] as JsonObject ?? [])
                    if (flag is JsonValue v && v.TryGetValue<bool>(out var on)) features[id] = on;
                int? daily = node?["daily"] is null ? null
                    : PolicyDocument.IntInRange(node["daily"], PolicyDocument.Unlimited, 0, PolicyDocument.Unlimited);
                plans[name] = new PlanPolicy(daily, features);
            }
            var killed = (o["killed"] as JsonArray ?? []).Select(k => (string?)k).OfType<string>().ToHashSet();
            return new PolicyDocument(
                PolicyDocument.IntInRange(o["rev"], 0, 0, int.MaxValue),
                plans.Count > 0 ? plans : PolicyDocument.Default.Plans,
                killed,
                (string?)o["minVersion"],
                (string?)o["messageAr"] ?? "",
                (string?)o["messageEn"] ?? "",
                PolicyDocument.IntInRange(o["offlineGraceDays"], 14, 0, 365),
                PolicyDocument.IntInRange(o["refreshHours"], 6, 1, 168));
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException or ArgumentException)
        {
            return null;
        }
    }
}
