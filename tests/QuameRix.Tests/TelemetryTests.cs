/*
 * Runs UsageStats and CrashReports against a loopback HttpListener that records every posted body,
 * switching the shared status field between sends to make a post fail or succeed. In both tests
 * the next send retries a failed post, and a fresh instance built over the same file carries on
 * from what the earlier one stored.
 */
using System.Net;

namespace QuameRix.Tests;

public class TelemetryTests : IDisposable
{
    private readonly HttpListener listener;
    private readonly List<string> bodies = [];
    private readonly HttpClient http = new();
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;
    private readonly Uri root;
    /// <summary>
    /// The listener callback reads this at each request, so setting it before a send decides the
    /// reply to that post.
    /// </summary>
    private int status = 200;

    /// <summary>A loopback listener that keeps each posted body and answers with <see cref="status" />.</summary>
    public TelemetryTests()
    {
        (listener, root) = Loopback.Serve(context =>
        {
            // The callback runs on the listener's background task, so additions are locked; the
            // body is read in full before the reply is sent.
            lock (bodies) bodies.Add(new StreamReader(context.Request.InputStream).ReadToEnd());
            context.Response.StatusCode = status;
            context.Response.Close();
            return Task.CompletedTask;
        });
    }

    public void Dispose()
    {
        listener.Close();
        http.Dispose();
    }

    [Fact]
    public async Task Counts_are_sent_once_a_day_and_only_when_enabled()
    {
        var transport = new HttpTelemetryTransport(http);
        var usage = new UsageStats(Path.Combine(dir, "usage.json"), new Uri(root, "usage"));
        usage.SessionStarted();
        usage.Count("pdf.merge");
        usage.Count("pdf.merge");

        // With sending disabled nothing is posted, yet the counts are kept for the next call.
        await usage.SendIfDueAsync(transport, false, "en", "1.0", "Windows 10");
        Assert.Empty(bodies);
        status = 500;
        // The 500 reply is recorded as a body but is not accepted, so the next call posts the
        // identical payload again.
        await usage.SendIfDueAsync(transport, true, "en", "1.0", "Windows 10");
        status = 204;
        await usage.SendIfDueAsync(transport, true, "en", "1.0", "Windows 10");
        Assert.Equal(2, bodies.Count);
        Assert.Equal(bodies[0], bodies[1]);
        // The payload carries the install id, platform, session count and per-key counts, even
        // though language and version are passed in too.
        Assert.Equal($$$"""{"id":"{{{usage.InstallId()}}}","platform":"Windows 10","sessions":1,"counts":{"pdf.merge":2}}""", bodies[1]);

        // A new instance over the same file on the same day finds the daily send already done, so
        // the extra count is not posted.
        usage = new UsageStats(Path.Combine(dir, "usage.json"), new Uri(root, "usage"));
        usage.Count("pdf.merge");
        await usage.SendIfDueAsync(transport, true, "en", "1.0", "Windows 10");
        Assert.Equal(2, bodies.Count);
    }

    [Fact]
    public async Task A_crash_report_is_scrubbed_returns_its_code_is_queued_and_flushed()
    {
        var transport = new HttpTelemetryTransport(http);
        var path = Path.Combine(dir, "crash-queue.json");
        var crashes = new CrashReports(path, new Uri(root, "crash"));
        crashes.Trail("tool:pdf.merge");
        Exception error;
        try { throw new IOException(@"Access to C:\Users\alice\Documents on ALICE-PC is denied"); }
        catch (IOException e) { error = e; }
        // The machine name in this list differs in case from the one in the message, so the later
        // asserts show that matching ignores case.
        string[] secrets = ["alice", "Alice-PC", ""];

        // The error is reported with the flag false and then true; only the second call is checked
        // for a code, which must be eight uppercase hex digits.
        crashes.Report(error, false, null, "en", "1.0", "Windows 10", false, "ui", secrets);
        var code = crashes.Report(error, true, null, "en", "1.0", "Windows 10", true, "fatal", secrets);
        Assert.Matches("^[0-9A-F]{8}$", code);

        status = 500;
        // Each flush uses a new instance that reads the queue file, and the three flushes post two
        // bodies in all: the failed attempt and its retry, with nothing sent by the third.
        await new CrashReports(path, new Uri(root, "crash")).FlushAsync(transport, true);
        status = 200;
        await new CrashReports(path, new Uri(root, "crash")).FlushAsync(transport, true);
        await new CrashReports(path, new Uri(root, "crash")).FlushAsync(transport, true);
        Assert.Equal(2, bodies.Count);
        Assert.Contains(code, bodies[1]);
        // Backslashes are doubled because the body is JSON; the user folder and the machine name
        // are each replaced by three asterisks.
        Assert.Contains(@"C:\\Users\\***\\Documents on *** is denied", bodies[1]);
        Assert.Contains("tool:pdf.merge", bodies[1]);
        Assert.DoesNotContain("alice", bodies[1], StringComparison.OrdinalIgnoreCase);

        // Passing a transport makes the report post itself without being awaited, so the test
        // polls for up to 150 × 100 ms = 15 seconds for the third body.
        new CrashReports(path, new Uri(root, "crash")).Report(error, true, transport, "en", "1.0", "Windows 10", false, "ui", secrets);
        for (var i = 0; i < 150 && bodies.Count < 3; i++) await Task.Delay(100);
        Assert.Equal(3, bodies.Count);
    }
}
