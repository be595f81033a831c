using System.Collections.Concurrent;
using System.Net;
using System.Text.RegularExpressions;

namespace QuameRix.Tests;

public class DownloadManagerTests
{
    /// <summary>
    /// Every wait is bounded, so a hung download fails the test instead of stalling the run.
    /// </summary>
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>3 MiB and a few bytes: above 2 * MinSplit, so the file is cut into two slices.</summary>
    static byte[] Body()
    {
        // 3,145,728 + 123 = 3,145,851 bytes.
        var body = new byte[3 * 1024 * 1024 + 123];
        new Random(3).NextBytes(body);
        return body;
    }

    static DownloadManager Manager(TempDir dir) => new(dir.File("downloads.json"), null, "QuameRix-Test/1.0", null);

    [Fact]
    public async Task RangedDownloadUsesSeveralSlicesAndTheCategoryFolder()
    {
        using var dir = new TempDir();
        var body = Body();
        using var server = new Server(body, ranges: true);
        using var manager = Manager(dir);
        // Four connections are allowed, yet the size yields only two slices.
        manager.Connections = 4;
        var job = manager.Add(server.Root + "media/clip.mp4", dir.Path, true);
        await manager.RunAsync(job).WaitAsync(Timeout);

        Assert.Equal(JobState.Completed, job.State);
        Assert.Equal(Path.Combine(dir.Path, "Video", "clip.mp4"), job.FinalPath);
        Assert.Equal(body, File.ReadAllBytes(job.FinalPath));
        // The probe asks for byte 0 only, then each slice for its own range.
        Assert.Equal(2, job.Segments.Count);
        var middle = body.Length / 2L;
        // middle = 3,145,851 / 2 = 1,572,925 (integer division). The slices are 0..1,572,924 and
        // 1,572,925..3,145,850, and (0, 0) is the probe.
        Assert.Equal([(0L, 0L), (0L, middle - 1), (middle, body.Length - 1L)], server.Asked.Order());
        Assert.Equal("QuameRix-Test/1.0", server.Agent);
        // Only the finished file is left: no part or slice files remain beside it.
        Assert.Single(Directory.GetFiles(dir.Path, "*", SearchOption.AllDirectories), f => f != dir.File("downloads.json"));
    }

    [Fact]
    public async Task ServerWithoutRangesStillDownloadsAndAMissingFileFails()
    {
        using var dir = new TempDir();
        var body = Body();
        using var server = new Server(body, ranges: false);
        using var manager = Manager(dir);
        // Without the category flag the file lands directly in the given folder.
        var job = manager.Add(server.Root + "data.bin", dir.Path, false);
        var missing = manager.Add(server.Root + "missing.bin", dir.Path, false);
        await manager.RunAsync(job).WaitAsync(Timeout);
        await manager.RunAsync(missing).WaitAsync(Timeout);

        // A server that ignores ranges makes the job not resumable. Total must still equal the
        // bytes received, though the body came chunked with no length.
        Assert.Equal((JobState.Completed, false, body.Length), (job.State, job.Resumable, (int)job.Total!));
        Assert.Equal(body, File.ReadAllBytes(dir.File("data.bin")));
        // A 404 fails the job with the "gone" key.
        Assert.Equal((JobState.Failed, "dm.err.gone"), (missing.State, missing.Error));
    }

    [Fact]
    public async Task ServerThatIgnoresALaterSliceRangeFailsWithItsMessage()
    {
        using var dir = new TempDir();
        // The probe and the first slice start at 0 and get 206. The second slice gets the whole
        // body with 200 instead.
        using var server = new Server(Body(), ranges: true, onlyFromStart: true);
        using var manager = Manager(dir);
        var job = manager.Add(server.Root + "data.bin", dir.Path, false);
        await manager.RunAsync(job).WaitAsync(Timeout);

        Assert.Equal((JobState.Failed, "dm.err.norange"), (job.State, job.Error));
        // The error key must have a text to show.
        Assert.True(Strings.Has(job.Error));
    }

    [Fact]
    public async Task PausedDownloadSurvivesAReloadAndResumesWhereItStopped()
    {
        using var dir = new TempDir();
        var body = Body();
        using var server = new Server(body, ranges: true);
        long paused;
        using (var manager = Manager(dir))
        {
            // Slowed to 1 MiB/s, so the pause lands mid-way.
            manager.Limiter.BytesPerSecond = 1024 * 1024;
            var job = manager.Add(server.Root + "data.bin", dir.Path, false);
            var reached = new TaskCompletionSource();
            // Changed fires on every progress step, hence TrySetResult.
            manager.Changed += j => { if (j.Downloaded > 256 * 1024) reached.TrySetResult(); };
            var run = manager.RunAsync(job);
            await reached.Task.WaitAsync(Timeout);
            manager.Pause(job);
            await run.WaitAsync(Timeout);

            paused = job.Downloaded;
            Assert.Equal(JobState.Paused, job.State);
            Assert.True(File.Exists(job.PartPath));
            // The pause came after 256 KiB and at least one byte before the end.
            Assert.InRange(paused, 256 * 1024, body.Length - 1);
        }

        // Cleared so only the requests made after the reload are counted.
        server.Asked.Clear();
        using var reloaded = Manager(dir);
        // The limit is lifted so the resumed run is not slowed.
        reloaded.Limiter.BytesPerSecond = 0;
        var again = reloaded.Jobs.Single();
        Assert.Equal((JobState.Paused, paused), (again.State, again.Downloaded));
        reloaded.Resume(again);
        // Resume only queues the job; RunAsync does the work.
        Assert.Equal(JobState.Queued, again.State);
        await reloaded.RunAsync(again).WaitAsync(Timeout);

        Assert.Equal(JobState.Completed, again.State);
        Assert.Equal(body, File.ReadAllBytes(dir.File("data.bin")));
        // Only the probe byte and what was still missing were asked for again.
        Assert.Equal(body.Length - paused + 1, server.Asked.Sum(r => r.To - r.From + 1));
    }

    [Fact]
    public async Task RunningAJobThatPumpStartedWaitsForThatOneRun()
    {
        using var dir = new TempDir();
        var body = Body();
        using var server = new Server(body, ranges: true);
        using var manager = Manager(dir);
        manager.Limiter.BytesPerSecond = 4 * 1024 * 1024;
        var job = manager.Add(server.Root + "data.bin", dir.Path, false);
        // Pump starts the queued job; the RunAsync below must join that run, not start another.
        manager.Pump();
        await manager.RunAsync(job).WaitAsync(Timeout);

        Assert.Equal(JobState.Completed, job.State);
        Assert.Equal(body, File.ReadAllBytes(dir.File("data.bin")));
        // One probe: RunAsync started no second run beside Pump's.
        Assert.Single(server.Asked, r => r == (0, 0));
    }

    /// <summary>
    /// Serves one body on a loopback HttpListener, at every path but /missing.bin. With ranges
    /// it answers 206 and records each range asked for; without, it sends the whole body
    /// chunked, with no length; onlyFromStart ignores a range that starts past byte 0.
    /// </summary>
    sealed class Server : IDisposable
    {
        readonly HttpListener listener;
        public readonly string Root;
        public readonly ConcurrentBag<(long From, long To)> Asked = [];
        public string? Agent;

        public Server(byte[] body, bool ranges, bool onlyFromStart = false)
        {
            // Each request is answered on its own task, so the slices download side by side.
            Uri root;
            (listener, root) = Loopback.Serve(context => { _ = Task.Run(() => Answer(context, body, ranges && !(onlyFromStart && StartsPastZero(context)))); return Task.CompletedTask; });
            Root = root.ToString();
        }

        async Task Answer(HttpListenerContext context, byte[] body, bool ranges)
        {
            var response = context.Response;
            Agent = context.Request.UserAgent;
            try
            {
                if (context.Request.Url!.AbsolutePath == "/missing.bin")
                {
                    response.StatusCode = 404;
                    response.Close();
                    return;
                }
                long from = 0, to = body.Length - 1;
                // An open end ("bytes=N-") is allowed and means up to the last byte; an end past
                // the body is clamped.
                var range = Regex.Match(context.Request.Headers["Range"] ?? "", @"bytes=(\d+)-(\d*)");
                if (ranges && range.Success)
                {
                    from = long.Parse(range.Groups[1].Value);
                    if (range.Groups[2].Length > 0) to = Math.Min(to, long.Parse(range.Groups[2].Value));
                    // Only ranged answers are recorded. Ends are inclusive, hence the + 1 in
                    // lengths.
                    Asked.Add((from, to));
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", $"bytes {from}-{to}/{body.Length}");
                    response.ContentLength64 = to - from + 1;
                }
                else response.SendChunked = true;
                await response.OutputStream.WriteAsync(body.AsMemory((int)from, (int)(to - from + 1)));
                response.Close();
            }
            catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException)
            {
                // A client that drops a slice, as on pause, shows up as one of these; Abort closes
                // the connection without a proper response.
                response.Abort();
            }
        }

        /// <summary>
        /// No Range header, or "bytes=0-", counts as starting at zero.
        /// </summary>
        static bool StartsPastZero(HttpListenerContext context) =>
            Regex.Match(context.Request.Headers["Range"] ?? "", @"bytes=(\d+)-").Groups[1].Value is { Length: > 0 } from && long.Parse(from) > 0;

        public void Dispose() => listener.Close();
    }
}
