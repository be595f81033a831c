/*
 * Covers the order in which PolicyGate reaches its verdicts, and shows that PolicyService keeps
 * the built-in default whenever a fetched policy fails to verify. It also checks that a licence
 * refresh stores a token only once it verifies, and that a suspended answer marks the licence
 * paused.
 */
using System.Net;
using System.Text;

namespace QuameRix.Tests;

public class LicensingTests
{
    /// <summary>
    /// Base64url without padding, the encoding used for the claims and signature parts.
    /// </summary>
    static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Copies the default policy, keeping only a free plan with an allowance of 3 and the given
    /// feature flags, plus the given killed features.
    /// </summary>
    static PolicyDocument Policy(Dictionary<string, bool> freeFlags, params string[] killed) => PolicyDocument.Default with
    {
        Plans = new Dictionary<string, PlanPolicy> { ["free"] = new(3, freeFlags) },
        KilledFeatures = killed.ToHashSet(),
    };

    [Fact]
    public void GateKillsThenLocksThenSpendsTheAllowance()
    {
        var policy = Policy(new() { ["ocr"] = false, ["resize"] = true }, "cutout");
        // Decide takes the policy, the feature, whether the user is licensed and the free actions
        // left. A killed feature is refused even for a licensed user.
        Assert.Equal(GateVerdict.Killed, PolicyGate.Decide(policy, "cutout", true, 3));
        // A feature flagged false on the free plan is locked for unlicensed users.
        Assert.Equal(GateVerdict.Locked, PolicyGate.Decide(policy, "ocr", false, 3));
        // A licensed user passes even with no free actions left.
        Assert.Equal(GateVerdict.Allowed, PolicyGate.Decide(policy, "ocr", true, 0));
        // A feature missing from the free plan's flags is allowed with nothing left, so it is not
        // metered.
        Assert.Equal(GateVerdict.Allowed, PolicyGate.Decide(policy, "share", false, 0));
        Assert.Equal(GateVerdict.Allowed, PolicyGate.Decide(policy, "resize", false, 1));
        // A metered feature with 0 left gives NoFreeActionsLeft; with 1 left, as above, it is
        // allowed.
        Assert.Equal(GateVerdict.NoFreeActionsLeft, PolicyGate.Decide(policy, "resize", false, 0));
    }

    [Fact]
    public async Task PolicyThatDoesNotVerifyLeavesTheDefault()
    {
        var claims = B64("""{"app":"quamerix-win","rev":9,"killed":["resize"]}""");
        var store = new MemoryStore();
        var log = new List<string>();
        var service = new PolicyService(store, Convert.FromBase64String(LicenseConfig.PublicKeyBase64), "1.0.0", log.Add);
        var changed = false;
        service.Changed += () => changed = true;
        // Three refusals in turn: claims with a 64-byte signature that does not verify, claims
        // with no signature part, and text that is not a policy at all.
        foreach (var body in new[] { claims + "." + B64(new string('x', 64)), claims, "not a policy" })
        {
            var handler = new StubHandler(_ => (HttpStatusCode.OK, body));
            await service.RefreshAsync(new HttpClient(handler), new Uri("http://127.0.0.1:9/"));
            Assert.StartsWith("http://127.0.0.1:9/v1/policy?app=quamerix-win", handler.Requests.Single().Uri);
        }
        Assert.Same(PolicyDocument.Default, service.Current);
        Assert.False(changed);
        Assert.Empty(store.Values);
        // Each refused refresh logs one line, so three in all.
        Assert.Equal(3, log.Count);
    }

    [Fact]
    public async Task RefreshStoresOnlyAVerifiedTokenAndMarksAPause()
    {
        var store = new MemoryStore();
        store.Set("serial", "QMX-1");
        // A token-shaped answer that does not verify.
        var answer = """{"ok":true,"token":"e30.c2ln"}""";
        var handler = new StubHandler(_ => (HttpStatusCode.OK, answer));
        var license = new LicenseService(store, "device");
        var client = new LicenseClient(new HttpClient(handler), new Uri("http://127.0.0.1:9/v1/license/"));

        // An unverifiable token fails the refresh with the server code, and nothing is written
        // under token.
        var refused = await Assert.ThrowsAsync<LicenseException>(() => license.RefreshAsync(client));
        Assert.Equal("server", refused.Code);
        Assert.False(store.Values.ContainsKey("token"));
        Assert.Contains("\"licenseKey\":\"QMX-1\"", handler.Requests[0].Body);

        answer = """{"ok":false,"error":"suspended"}""";
        // A suspended answer does not throw on refresh; it marks the licence paused.
        await license.RefreshAsync(client);
        Assert.True(license.IsPaused);
        Assert.False(store.Values.ContainsKey("token"));

        // This handler throws if it is ever called, so an empty request list proves that refresh
        // without a stored serial makes no call.
        var empty = new StubHandler(_ => throw new InvalidOperationException("no request expected"));
        await new LicenseService(new MemoryStore(), "device").RefreshAsync(new LicenseClient(new HttpClient(empty)));
        Assert.Empty(empty.Requests);
    }
}
