/*
 * Exercises licence activation, deactivation, the free allowance, account polling and device
 * sign-in against canned HTTP answers. Each test builds a LicenseService over an in-memory store
 * and routes LicenseClient or AccountClient through a StubHandler that records every request and
 * returns a status and body. The tests then check the LicenseException code or localized message,
 * the request URI and body, and exactly which keys the store holds afterwards. The Unsigned token
 * has well-formed claims but can never verify, so it tests every path where the server says yes
 * but the token does not check out.
 */
using System.Net;
using System.Text;

namespace QuameRix.Tests;

public class LicenseTests
{
    /// <summary>
    /// Nothing listens here because every request goes to the StubHandler. The trailing slash
    /// matters: the assertions build endpoint URIs by plain string concatenation, as in Api +
    /// "activate".
    /// </summary>
    static readonly Uri Api = new("http://127.0.0.1:9/v1/license/");

    /// <summary>Claims for this device under a signature of 64 zero bytes, which never verifies.</summary>
    static readonly string Unsigned = Convert.ToBase64String(Encoding.UTF8.GetBytes(
        """{"v":1,"did":"device","st":"active","exp":9999999999}""")).TrimEnd('=').Replace('+', '-').Replace('/', '_')
        + "." + new string('A', 86);

    /// <summary>
    /// Each server answer maps to a message key plus an optional format argument. Unknown error
    /// codes, non-JSON bodies, an ok answer with no token and an ok answer whose token fails to
    /// verify all fall back to the generic message. A null answer means the handler throws, which
    /// maps to the network message.
    /// </summary>
    [Theory]
    [InlineData("""{"ok":false,"error":"invalid_serial"}""", "lic.err.invalid", null)]
    [InlineData("""{"ok":false,"error":"device_limit"}""", "lic.err.deviceLimit", null)]
    [InlineData("""{"ok":false,"error":"device_limit","deviceName":"Office PC"}""", "lic.err.deviceLimitNamed", "Office PC")]
    [InlineData("""{"ok":false,"error":"inactive"}""", "lic.err.inactive", null)]
    [InlineData("""{"ok":false,"error":"move_limit","retryAfterDays":12}""", "lic.err.moveLimit", "12")]
    [InlineData("""{"ok":false,"error":"not_this_device"}""", "lic.err.notThisDevice", null)]
    [InlineData("""{"ok":false,"error":"processor"}""", "lic.err.processor", null)]
    [InlineData("""{"ok":false,"error":"suspended"}""", "lic.paused", null)]
    [InlineData("""{"ok":false,"error":"something_new"}""", "lic.err.generic", null)]
    [InlineData("<html>", "lic.err.generic", null)]
    [InlineData("""{"ok":true}""", "lic.err.generic", null)]
    [InlineData("""{"ok":true,"token":"UNSIGNED","portal":"https://portal.example/"}""", "lic.err.generic", null)]
    [InlineData(null, "lic.err.network", null)]
    public async Task ActivationRefusalsGiveTheirMessageAndStoreNothing(string? answer, string key, string? arg)
    {
        var store = new MemoryStore();
        // For a null answer the handler throws HttpRequestException, as a dropped connection
        // would. Otherwise the UNSIGNED placeholder is swapped for the real unverifiable token, so
        // that case reaches signature checking and is refused there.
        var handler = new StubHandler(_ => answer is null ? throw new HttpRequestException("down")
            : (HttpStatusCode.OK, answer.Replace("UNSIGNED", Unsigned)));
        var license = new LicenseService(store, "device");
        var refused = await Assert.ThrowsAsync<LicenseException>(() =>
            license.ActivateAsync(new LicenseClient(new HttpClient(handler), Api), " QMX-1 ", "PC", "1.0.0"));

        // Messages are compared with the Strings lookups in both languages rather than literal
        // text. Formatted keys get their argument, for example move_limit with retryAfterDays 12
        // gives Format(key, language, "12").
        foreach (var language in new[] { "en", "ar" })
            Assert.Equal(arg is null ? Strings.Get(key, language) : Strings.Format(key, language, arg), refused.Message(language));
        // Exactly one request is made per activation, and it goes to the activate endpoint.
        Assert.Equal(Api + "activate", handler.Requests.Single().Uri);
        // The serial is trimmed before sending: " QMX-1 " goes out as "QMX-1".
        Assert.Contains("\"licenseKey\":\"QMX-1\"", handler.Requests[0].Body);
        // Only a suspended or revoked answer leaves a mark: the licence is paused.
        var paused = key == "lic.paused";
        Assert.Equal(paused, license.IsPaused);
        Assert.Equal(paused ? ["paused"] : Array.Empty<string>(), store.Values.Keys);
        // No refusal, including the ok answers, ever grants Pro.
        Assert.False(license.IsPro);
    }

    [Fact]
    public async Task DeactivationNeedsTheStoredSerial()
    {
        // movesLeft in the answer is what DeactivateAsync returns.
        var answer = """{"ok":true,"movesLeft":2}""";
        var handler = new StubHandler(_ => (HttpStatusCode.OK, answer));
        var client = new LicenseClient(new HttpClient(handler), Api);
        var store = new MemoryStore();
        var license = new LicenseService(store, "device");
        // With no stored serial the call refuses with invalid_serial before anything is sent.
        var refused = await Assert.ThrowsAsync<LicenseException>(() => license.DeactivateAsync(client));
        Assert.Equal("invalid_serial", refused.Code);
        Assert.Empty(handler.Requests);

        store.Set("serial", "QMX-1");
        store.Set("portal", "https://portal.example/");
        store.Set("taste", "2026-03-04|2");
        // Once a serial exists the server's movesLeft of 2 comes back as the result.
        Assert.Equal(2, await license.DeactivateAsync(client));
        Assert.Equal(Api + "deactivate", handler.Requests.Single().Uri);
        // Deactivation clears serial and portal but keeps the taste record, so the daily free
        // count survives losing the licence.
        Assert.Equal(["taste"], store.Values.Keys);
    }

    [Fact]
    public void FreeAllowanceSpendsRefillsAndIsUnlimitedUnderTheDefaultPolicy()
    {
        var evening = new DateTime(2026, 3, 4, 23, 0, 0);
        // Two spends on the same day take the count from 0 to 2.
        var taste = new FreeTaste(FreeTaste.Today(evening), 0).Consume(evening).Consume(evening);
        Assert.Equal(1, taste.Remaining(3, evening));
        // Four spends against a limit of 3 give 0, not -1: Remaining does not go below zero.
        Assert.Equal(0, taste.Consume(evening).Consume(evening).Remaining(3, evening));
        // After midnight the whole limit is back, and a spend counts from one.
        var morning = evening.AddHours(2);
        Assert.Equal(3, taste.Remaining(3, morning));
        // FreeTaste is compared by value. The day is stored as a year-month-day string, and the
        // first spend on a new day resets the count to 1.
        Assert.Equal(new FreeTaste("2026-03-05", 1), taste.Consume(morning));

        // The shipped policy's free plan is unlimited: an unlicensed user may run everything,
        // and nothing is spent, free actions or not.
        var store = new MemoryStore();
        // The clock is injected so the service sees the same evening as the FreeTaste checks
        // above.
        var license = new LicenseService(store, "device", () => new DateTimeOffset(evening));
        var changed = 0;
        license.Changed += () => changed++;
        foreach (var action in new[] { "resize", "ocr", "share" })
        {
            license.Consume(action);
            Assert.Equal(GateVerdict.Allowed, license.Check(action));
            Assert.True(license.IsAllowed(action));
        }
        // int.MaxValue in TasteLeft is how an unlimited allowance reads. Changed never fires
        // because Consume spends nothing.
        Assert.Equal((LicenseState.None, int.MaxValue, 0), (license.Status.State, license.TasteLeft, changed));
        // Because nothing was spent, no taste record is written.
        Assert.False(store.Values.ContainsKey("taste"));
    }

    /// <summary>
    /// Each status and body pair maps to a PollState. A 503 with a non-JSON body counts as still
    /// pending. access_denied wins over a status field of pending. An error the client does not
    /// know throws, carrying the server's code.
    /// </summary>
    [Theory]
    [InlineData(400, """{"error":"authorization_pending"}""", PollState.Pending)]
    [InlineData(400, """{"error":"slow_down"}""", PollState.SlowDown)]
    [InlineData(403, """{"error":"access_denied","status":"pending"}""", PollState.Denied)]
    [InlineData(200, """{"status":"expired"}""", PollState.Expired)]
    [InlineData(503, "busy", PollState.Pending)]
    [InlineData(200, """{"token":"t.s","email":"a@b.example","serial":"QMX-1","portal":"http://portal.example/"}""", PollState.Approved)]
    [InlineData(400, """{"error":"odd"}""", null)]
    public async Task AccountPollReadsEachState(int status, string body, PollState? expected)
    {
        var handler = new StubHandler(_ => ((HttpStatusCode)status, body));
        var client = new AccountClient(new HttpClient(handler), new Uri("http://127.0.0.1:9/"));
        var poll = () => client.PollAsync("code", "device");
        if (expected is null)
        {
            // The unknown error surfaces with its code exactly as the server sent it.
            Assert.Equal("odd", (await Assert.ThrowsAsync<LicenseException>(poll)).Code);
            return;
        }
        var result = await poll();
        // Polls go to account/device/poll under the given base URI.
        Assert.Equal("http://127.0.0.1:9/v1/account/device/poll", handler.Requests.Single().Uri);
        Assert.Equal(expected, result.State);
        // Only an approval carries the token and its bindings; a portal that is not https is dropped.
        var approved = expected == PollState.Approved;
        Assert.Equal(approved ? "t.s" : null, result.Token);
        Assert.Equal(approved ? "QMX-1" : null, result.Serial);
        // Portal is null in every case, even for the approval, because that approval's portal is
        // http.
        Assert.Null(result.Portal);
    }

    [Fact]
    public async Task DeviceSignInPollsUntilAnswerAndStoresNoUnverifiedToken()
    {
        // Four answers in order: pending, slow_down, a network failure (status 0 is the sign to
        // throw), then an approval whose token cannot verify.
        var answers = new Queue<(HttpStatusCode, string)>([
            (HttpStatusCode.BadRequest, """{"error":"authorization_pending"}"""),
            (HttpStatusCode.BadRequest, """{"error":"slow_down"}"""),
            (0, ""),
            (HttpStatusCode.OK, $$"""{"token":"{{Unsigned}}","email":"a@b.example","serial":"QMX-1"}"""),
        ]);
        var handler = new StubHandler(_ =>
        {
            var answer = answers.Dequeue();
            // Status 0 means throw instead of answering.
            return answer.Item1 == 0 ? throw new HttpRequestException("down") : answer;
        });
        var store = new MemoryStore();
        var license = new LicenseService(store, "device");
        var waits = new List<double>();
        // The poll interval is 5 s and the code expires after 10 minutes.
        var start = new DeviceStart("ABCD", AccountClient.LinkPage("ABCD"), "code", TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(10));
        // The wait delegate records each delay instead of sleeping, so the test runs instantly.
        var refused = await Assert.ThrowsAsync<LicenseException>(() => license.SignInWithDeviceAsync(
            new AccountClient(new HttpClient(handler), new Uri("http://127.0.0.1:9/")), start,
            (wait, _) => { waits.Add(wait.TotalSeconds); return Task.CompletedTask; }));

        // An approval with an unverifiable token is refused with the server code and is not
        // accepted.
        Assert.Equal("server", refused.Code);
        // slow_down adds five seconds for good; a network failure just polls again.
        Assert.Equal([5.0, 5, 10, 10], waits);
        // Neither the token nor the email or serial from the refused approval is stored.
        Assert.Empty(store.Values);
    }
}
