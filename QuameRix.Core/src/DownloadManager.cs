/*
 * Runs multi-connection HTTP downloads and keeps jobs, queues and settings in a JSON state file.
 * Add, Pause, Resume and Remove change job state and save it. Pump picks Queued jobs per queue up
 * to each queue's MaxParallel, registers a cancellation source for each in the shared running map
 * under the gate lock, and launches RunJobAsync. RunJobAsync probes the URL, prepares slices,
 * fetches them with SingleAsync or SegmentedAsync and renames the part file. Each finished run
 * saves, notifies, may raise QueueFinished and calls Pump again, so queues keep draining;
 * RunJobAsync needs its running entry to exist beforehand because it reads its token from there.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuameRix.Core;

/// Segmented downloader in the Internet Download Manager style: the file is
/// cut into slices, each gets its own HTTP Range connection.
public sealed class DownloadManager : IDisposable
{
    public const string MainQueue = "Main";
    /// <summary>
    /// Smallest slice a split may leave: a slice is split only with at least 2 MiB (2,097,152
    /// bytes) remaining, so both halves keep at least 1 MiB.
    /// </summary>
    public const long MinSplit = 1024 * 1024;
    /// <summary>
    /// Shared by Load and Save; the converter writes enums as their names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly HttpClient http;
    private readonly string statePath;
    /// <summary>
    /// Optional callback turning an API job into a direct URL and an optional file name; without
    /// it, jobs that have an ApiKind fail with InvalidOperationException.
    /// </summary>
    private readonly Func<DownloadJob, CancellationToken, Task<(string Url, string? FileName)>>? resolve;
    /// <summary>
    /// Guards the Jobs list, the running map and Save, and serializes the final rename so two jobs
    /// cannot claim the same free file name.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Job Id to the token source of its run; a key means a run is reserved, even before
    /// RunJobAsync marks the job Running.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> running = [];

    public List<DownloadJob> Jobs { get; }
    public List<DownloadQueue> Queues { get; }
    public SpeedLimiter Limiter { get; }
    /// Upper bound on segments per download, user-configurable at runtime.
    public int Connections { get; set; } = 8;
    /// <summary>
    /// Used twice: SendWithRetry makes up to Retries extra sends after the first, while WorkerAsync
    /// makes Retries attempts per slice in total.
    /// </summary>
    public int Retries { get; set; } = 3;
    /// <summary>
    /// Base of a linear backoff: with 1 s, SendWithRetry waits 1 s, 2 s, then 3 s.
    /// </summary>
    public TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(1);

    /// State changed (progress counts); sinks may batch their redraw.
    public event Action<DownloadJob>? Changed;
    /// Decides which queues may start jobs right now. null = everything allowed.
    public Func<DownloadQueue, bool>? QueueAllowed { get; set; }
    /// A queue ran out of jobs.
    public event Action<DownloadQueue>? QueueFinished;
    /// <summary>
    /// UTC time of the last successful Save; SaveSoon compares against it to throttle progress
    /// saves.
    /// </summary>
    private DateTime lastSave;

    /// <summary>
    /// A null http makes a private HttpClient; the user agent is added to its default headers, and
    /// an unparsable value is skipped since TryParseAdd just returns false. Load runs last so saved
    /// queues replace the default Main queue.
    /// </summary>
    public DownloadManager(string statePath, HttpClient? http, string userAgent,
        Func<DownloadJob, CancellationToken, Task<(string Url, string? FileName)>>? resolve)
    {
        this.statePath = statePath;
        this.http = http ?? new HttpClient();
        this.resolve = resolve;
        Jobs = [];
        Queues = [new DownloadQueue { Name = MainQueue }];
        Limiter = new SpeedLimiter();
        this.http.DefaultRequestHeaders.UserAgent.TryParseAdd(userAgent);
        Load();
    }

    /// <summary>
    /// Any read or parse failure of the listed kinds leaves the defaults in place. Saved queues
    /// replace Main only when the list is non-empty, and jobs saved as Running become Paused, since
    /// no transfer survives a restart.
    /// </summary>
    private void Load()
    {
        try
        {
            if (!File.Exists(statePath)) return;
            var state = JsonSerializer.Deserialize<State>(File.ReadAllText(statePath), Json);
            if (state == null) return;
            Jobs.AddRange(state.Jobs);
            if (state.Queues?.Count > 0)
            {
                Queues.Clear();
                Queues.AddRange(state.Queues);
            }
            Limiter.BytesPerSecond = state.SpeedLimit;
            // Example: a saved 0 becomes 1 and a saved 40 becomes 16.
            Connections = Math.Clamp(state.Connections, 1, 16);
            foreach (var job in Jobs.Where(j => j.State == JobState.Running))
                job.State = JobState.Paused;
        }
        catch (Exception exception) when (exception is JsonException or IOException
            or UnauthorizedAccessException or NotSupportedException) { }
    }

    /// State is journaled at most once a second while bytes flow, plus on
    /// every lifecycle event.
    public void Save()
    {
        lock (gate) try
        {
            // GetFullPath lets a bare file name resolve to the current directory, so
            // GetDirectoryName has a folder to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(statePath))!);
            var tmp = statePath + ".tmp";
            // Writing to a .tmp sibling and then moving it over the state file means a failed
            // write leaves the previous state file in place.
            File.WriteAllText(tmp, JsonSerializer.Serialize(new State(Jobs, Queues,
                Limiter.BytesPerSecond, Connections), Json));
            File.Move(tmp, statePath, overwrite: true);
            // Set only after the move succeeds, so after a failed save the next SaveSoon tries
            // again.
            lastSave = DateTime.UtcNow;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void SaveSoon()
    {
        // With the 400 ms progress ticks, about every third tick saves.
        if (DateTime.UtcNow - lastSave > TimeSpan.FromSeconds(1)) Save();
    }

    /// <summary>
    /// Handlers run on whichever thread changed the job, including the progress ticker's pool
    /// thread.
    /// </summary>
    private void Notify(DownloadJob job) => Changed?.Invoke(job);

    /// <summary>
    /// Without an explicit file name the category follows ApiKind (video kinds to Video, mp3 and
    /// original audio to Music, else General) and SetName may refine it once the real name is
    /// known; with one, the name decides. RootFolder keeps the folder without the category part so
    /// SetName can switch category folders later.
    /// </summary>
    public DownloadJob Add(string url, string folder, bool categoryFolders,
        DownloadKind? apiKind = null, string queue = MainQueue, string? fileName = null)
    {
        var job = new DownloadJob { Url = url, ApiKind = apiKind, Folder = folder, Queue = queue,
            FileName = fileName ?? "" };
        job.Category = fileName == null ? apiKind is DownloadKind.Video or DownloadKind.VideoMax
            ? Category.Video : apiKind is DownloadKind.Mp3 or DownloadKind.AudioOriginal ? Category.Music : Category.General
            : Categories.Of(fileName);
        job.Folder = categoryFolders ? Path.Combine(folder, Categories.Folder(job.Category)) : folder;
        job.RootFolder = folder;
        job.CategoryFolders = categoryFolders;
        lock (gate) Jobs.Add(job);
        Save();
        Notify(job);
        return job;
    }

    public void Remove(DownloadJob job, bool deleteFile)
    {
        // Cancels any transfer first; a run that still holds the part file open deletes it
        // itself once it ends.
        Pause(job);
        lock (gate) Jobs.Remove(job);
        try
        {
            // The part file is deleted in any case, the final file only for a Completed job when
            // asked; delete failures are ignored.
            if (File.Exists(job.PartPath)) File.Delete(job.PartPath);
            if (deleteFile && job.State == JobState.Completed && File.Exists(job.FinalPath))
                File.Delete(job.FinalPath);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        Save();
    }

    public void Pause(DownloadJob job)
    {
        // Cancelled under the lock, so a run that is just finishing cannot dispose it first.
        lock (gate) if (running.TryGetValue(job.Id, out var cts)) cts.Cancel();
        // Completed and Failed jobs keep their state; a running transfer also sets Paused itself
        // once its token fires.
        if (job.State is JobState.Running or JobState.Queued)
        {
            job.State = JobState.Paused;
            Notify(job);
        }
        Save();
    }

    /// <summary>
    /// Queued only marks the job; it starts on the next Pump, for example when another run ends.
    /// </summary>
    public void Resume(DownloadJob job)
    {
        if (job.State is JobState.Paused or JobState.Failed)
        {
            job.State = JobState.Queued;
            job.Error = null;
            Notify(job);
        }
        Save();
    }

    public bool IsRunning(DownloadJob job)
    {
        lock (gate) return running.ContainsKey(job.Id);
    }

    /// Starts queued jobs for every allowed queue up to its own limit.
    public void Pump(Func<DownloadQueue, bool>? queueAllowed = null)
    {
        // The argument overrides QueueAllowed for this call only; both null means every queue may
        // start.
        queueAllowed ??= QueueAllowed;
        foreach (var queue in Queues)
        {
            if (queueAllowed != null && !queueAllowed(queue)) continue;
            List<DownloadJob> start;
            lock (gate)
            {
                // Active counts running-map entries, so jobs reserved by an earlier Pump but not
                // yet Running still count. Example: MaxParallel 3 with 1 active takes at most the
                // first 2 Queued jobs in list order; a negative gap is clamped to 0.
                var active = Jobs.Count(j => j.Queue == queue.Name && running.ContainsKey(j.Id));
                start = [.. Jobs.Where(j => j.Queue == queue.Name && j.State == JobState.Queued && !running.ContainsKey(j.Id)).Take(Math.Max(0, queue.MaxParallel - active))];
                // Reserving the token source under the same lock keeps a concurrent Pump or
                // RunAsync from starting the same job twice.
                foreach (var job in start) running[job.Id] = new CancellationTokenSource();
            }
            // Runs are started without awaiting; their outcome is recorded on the job.
            foreach (var job in start) _ = RunJobAsync(job, queue);
        }
    }

    public async Task RunAsync(DownloadJob job)
    {
        bool fresh;
        lock (gate) fresh = running.TryAdd(job.Id, new CancellationTokenSource());
        // A job that Pump (or another call) already runs is not started a second time; this call
        // waits for that run to end instead.
        if (!fresh) { while (IsRunning(job)) await Task.Delay(50); return; }
        // This path skips QueueAllowed, MaxParallel and the Queued check; a job whose queue name
        // no longer exists is treated as part of the first queue.
        await RunJobAsync(job, Queues.FirstOrDefault(q => q.Name == job.Queue) ?? Queues[0]);
    }

    /// <summary>
    /// Turns the outcome of DownloadAsync into job state: success gives Completed with a finish
    /// time, cancellation by this run's token gives Paused, anything else gives Failed with an
    /// error text.
    /// </summary>
    private async Task RunJobAsync(DownloadJob job, DownloadQueue queue)
    {
        CancellationTokenSource cts;
        lock (gate) cts = running[job.Id];
        job.State = JobState.Running;
        job.Error = null;
        Notify(job);
        try
        {
            await DownloadAsync(job, cts.Token);
            job.State = JobState.Completed;
            job.Finished = DateTime.Now;
            job.SpeedBytesPerSecond = 0;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            job.State = JobState.Paused;
            job.SpeedBytesPerSecond = 0;
        }
        catch (Exception exception)
        {
            job.State = JobState.Failed;
            // DownloadException codes starting with dm.err. are stored as the code itself, other
            // codes as their text; other exceptions store their message. Example: a 404 stores
            // dm.err.gone.
            job.Error = exception is DownloadException de
                ? de.Code.StartsWith("dm.err.") ? de.Code : de.Text : exception.Message;
            job.SpeedBytesPerSecond = 0;
        }
        finally
        {
            bool removed;
            lock (gate)
            {
                running.Remove(job.Id);
                cts.Dispose();
                removed = !Jobs.Contains(job);
            }
            // A job that Remove took out while this run was active leaves a part file behind,
            // which is deleted here.
            if (removed) try { File.Delete(job.PartPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            Save();
            Notify(job);
        }
        // Checked on every finished run, so QueueFinished can fire more than once for a queue;
        // handlers run while the gate lock is held.
        lock (gate)
            if (!Jobs.Any(j => j.Queue == queue.Name && j.State is JobState.Queued or JobState.Running))
                QueueFinished?.Invoke(queue);
        // Pump with no argument uses QueueAllowed, so a finished run starts the next Queued jobs.
        Pump();
    }

    /// Downloads one job: probe the file, prepare its slice list, fetch.
    private async Task DownloadAsync(DownloadJob job, CancellationToken token)
    {
        var url = job.ResolvedUrl ?? job.Url;
        // API jobs resolve again when there is no resolved URL, no slices, or the last probe found
        // no resumable server, since nothing partial could be reused; otherwise the saved
        // ResolvedUrl lets a resumed job keep its slices.
        if (job.ApiKind != null && (job.ResolvedUrl == null || job.Segments.Count == 0 || !job.Resumable))
        {
            if (resolve == null) throw new InvalidOperationException("No resolver for API downloads");
            var resolved = await resolve(job, token);
            job.ResolvedUrl = url = resolved.Url;
            if (string.IsNullOrEmpty(job.FileName) && resolved.FileName != null)
                SetName(job, resolved.FileName);
        }

        var probe = await ProbeAsync(url, token);
        if (string.IsNullOrEmpty(job.FileName))
            SetName(job, probe.FileName ?? NameFromUrl(url));

        // ETag and date count only when both sides have one, while size compares directly, so an
        // unknown probe length against a known Total counts as changed.
        var changed = job.Total != probe.Length
            || (job.ETag != null && probe.ETag != null && job.ETag != probe.ETag)
            || (job.LastModified != null && probe.LastModified != null
                && job.LastModified != probe.LastModified);
        // Progress restarts from zero when the file changed, the part file is gone, or the server
        // gave no ranged reply.
        if (changed || !File.Exists(job.PartPath) || !probe.Ranges) job.Segments.Clear();
        job.Total = probe.Length;
        job.ETag = probe.ETag;
        job.LastModified = probe.LastModified;
        // Needs both range support and a positive length; an empty or unsized file takes the
        // single-connection path.
        job.Resumable = probe.Ranges && probe.Length > 0;
        Directory.CreateDirectory(job.Folder);

        if (job.Segments.Count == 0)
        {
            if (File.Exists(job.PartPath)) File.Delete(job.PartPath);
            // A non-resumable job gets one open-ended slice; SingleAsync later sets its end to the
            // bytes received.
            job.Segments.Add(new Segment { Start = 0, End = job.Resumable ? job.Total!.Value : long.MaxValue });
        }
        // Preallocating the part file to full size lets each worker seek to its own offset;
        // FileShare.ReadWrite lets the workers' several handles coexist.
        await using (var file = new FileStream(job.PartPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
        {
            if (job.Resumable && file.Length != job.Total) file.SetLength(job.Total!.Value);
        }
        Notify(job);

        if (!job.Resumable) await SingleAsync(job, url, token);
        else await SegmentedAsync(job, url, token);

        var path = job.PartPath;
        // Choosing the name and moving under the gate keeps two jobs finishing with the same name
        // in one folder from picking the same target.
        lock (gate)
        {
            var final = Unique(job.Folder, job.FileName);
            File.Move(path, final);
            job.FileName = Path.GetFileName(final);
        }
    }

    /// Keeps the category folder in sync with the detected file name.
    private void SetName(DownloadJob job, string name)
    {
        // Folder changes only while Segments is empty, category folders are on and a root folder
        // is known; the category itself is updated in every case.
        job.FileName = Links.SafeFileName(name, "download");
        var category = Categories.Of(job.FileName);
        if (category != job.Category && job.CategoryFolders && job.RootFolder.Length > 0
            && job.Segments.Count == 0)
            job.Folder = Path.Combine(job.RootFolder, Categories.Folder(category));
        job.Category = category;
    }

    private static string NameFromUrl(string url)
    {
        try
        {
            // Takes the last path segment, unescaped: a path ending in a%20b.zip gives "a b.zip",
            // while a bare host yields "/" which trims to empty and falls back to "download", as
            // does an unparsable URL.
            var name = Uri.UnescapeDataString(new Uri(url).Segments.Last()).Trim('/');
            return name.Length > 0 ? name : "download";
        }
        catch (UriFormatException) { return "download"; }
    }

    /// " (2)" suffixed name that does not collide on disk.
    private static string Unique(string folder, string name)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        for (var i = 1; i < 10000; i++)
        {
            // The first try is the plain name, then " (2)" up to " (9999)", e.g. report.pdf, then
            // report (2).pdf.
            var candidate = Path.Combine(folder, stem + (i == 1 ? "" : $" ({i})") + extension);
            if (!File.Exists(candidate)) return candidate;
        }
        throw new IOException("Too many files with this name");
    }

    /// <summary>
    /// Length is null when the server gave no size; Ranges is true only for a 206 that carried a
    /// total.
    /// </summary>
    private sealed record Probe(long? Length, bool Ranges, string? ETag, string? LastModified, string? FileName);

    /// One GET for the first byte doubles as a range and identity check and
    /// also works where a server rejects HEAD. Size comes from Content-Range,
    /// or from Content-Length of a reply that ignored the range.
    private async Task<Probe> ProbeAsync(string url, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Range = new(0, 0);
        using var response = await SendWithRetry(request, token);
        // The encoded filename* form wins over the plain quoted name.
        var fileName = response.Content.Headers.ContentDisposition?.FileNameStar
            ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"');
        var etag = response.Headers.ETag?.ToString();
        // Last-Modified is kept as RFC 1123 text so it compares as a plain string with the saved
        // value.
        var modified = response.Content.Headers.LastModified?.ToString("R",
            System.Globalization.CultureInfo.InvariantCulture);
        // A 206 whose Content-Range has no total counts as non-ranged.
        if (response.StatusCode == HttpStatusCode.PartialContent
            && response.Content.Headers.ContentRange?.Length is { } length)
            return new Probe(length, true, etag, modified, fileName);
        return new Probe(response.Content.Headers.ContentLength, false, etag, modified, fileName);
    }

    /// Sends the request, retrying connection failures and 5xx replies
    /// with growing delays. Never retries cancellation or hard errors.
    private async Task<HttpResponseMessage> SendWithRetry(HttpRequestMessage request, CancellationToken token)
    {
        for (var attempt = 0; ; attempt++)
            try
            {
                // Each attempt sends a fresh copy because an HttpRequestMessage can be sent only
                // once; method, URI and request headers are copied, and the request passed in is
                // never sent.
                var copy = new HttpRequestMessage(request.Method, request.RequestUri);
                foreach (var header in request.Headers) copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
                var response = await http.SendAsync(copy, HttpCompletionOption.ResponseHeadersRead, token);
                // On the last attempt a 5xx is not retried and falls to the error below. With
                // Retries 3 there are up to four sends, 1, 2 and 3 s apart.
                if ((int)response.StatusCode >= 500 && attempt < Retries)
                {
                    response.Dispose();
                    await Task.Delay(RetryDelay * (attempt + 1), token);
                    continue;
                }
                if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable
                    || !response.IsSuccessStatusCode)
                {
                    var status = (int)response.StatusCode;
                    response.Dispose();
                    // 403, 404 and 410 map to dm.err.gone, any other failing status to
                    // dm.err.http.
                    throw new DownloadException(status is 403 or 404 or 410 ? "dm.err.gone" : "dm.err.http", "HTTP " + status);
                }
                return response;
            }
            catch (HttpRequestException) when (attempt < Retries)
            {
                // After the last attempt a connection failure propagates to the caller.
                await Task.Delay(RetryDelay * (attempt + 1), token);
            }
    }

    /// Non-resumable server: stream the whole body into the single slice.
    private async Task SingleAsync(DownloadJob job, string url, CancellationToken token)
    {
        var segment = job.Segments[0];
        // Without ranges a retry must restart from the first byte, so Done resets and the file is
        // recreated.
        segment.Done = 0;
        using var response = await SendWithRetry(new HttpRequestMessage(HttpMethod.Get, url), token);
        await using var input = await response.Content.ReadAsStreamAsync(token);
        await using var file = new FileStream(job.PartPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, 64 * 1024, true);
        // A limit of long.MaxValue makes CopyAsync treat end of stream as completion rather than
        // an early close.
        await CopyAsync(job, segment, input, file, long.MaxValue, token);
        // Once the body ends, the received count becomes both the job size and the slice end.
        job.Total = segment.Done;
        segment.End = segment.Done;
    }

    /// Smoothed transfer speed over a few seconds instead of one flickering tick.
    private sealed class SpeedMeter
    {
        private readonly Queue<(DateTime At, long Bytes)> samples = [];
        public double Rate(long bytes)
        {
            var now = DateTime.UtcNow;
            samples.Enqueue((now, bytes));
            // Samples older than 4 s drop, but two always stay so a stall still yields a rate.
            // Example: 1,000,000 more bytes over 2 s gives 500,000 B/s; under 0.2 s of history it
            // reports 0.
            while (samples.Count > 2 && now - samples.Peek().At > TimeSpan.FromSeconds(4))
                samples.Dequeue();
            var first = samples.Peek();
            var seconds = (now - first.At).TotalSeconds;
            return seconds < 0.2 ? 0 : (bytes - first.Bytes) / seconds;
        }
    }

    /// Multi-connection transfer. New slices are split off the largest
    /// unfinished slice until the connection limit is reached; a monitor
    /// pushes progress to the UI even while the workers are between writes.
    private async Task SegmentedAsync(DownloadJob job, string url, CancellationToken token)
    {
        var meter = new SpeedMeter();
        using var tick = new PeriodicTimer(TimeSpan.FromMilliseconds(400));
        // Runs until the token fires or the timer is disposed, which makes WaitForNextTickAsync
        // return false.
        var ticker = Task.Run(async () =>
        {
            try
            {
                while (await tick.WaitForNextTickAsync(token))
                {
                    job.SpeedBytesPerSecond = meter.Rate(job.Downloaded);
                    Notify(job);
                    SaveSoon();
                }
            }
            catch (OperationCanceledException) { }
        }, CancellationToken.None);

        // Splitting finishes before any worker starts. Example: a fresh 20 MiB job with 8
        // connections ends with 8 slices of 2.5 MiB; a resumed job keeps its slices and only
        // splits while fewer than Connections are unfinished.
        lock (job.Segments)
            while (job.Segments.Count(s => !s.Finished) < Connections
                   && SplitLargest(job) != null) { }
        List<Task> workers;
        lock (job.Segments) workers =
            [.. job.Segments.Where(s => !s.Finished).Select(s => WorkerAsync(job, url, s, token))];
        try
        {
            await Task.WhenAll(workers);
        }
        finally
        {
            tick.Dispose();
            await ticker;
        }
        // A worker returns normally when CopyAsync stops early, so the slices themselves decide
        // whether the file is complete.
        if (job.Segments.Any(s => !s.Finished)) throw new DownloadException("dm.err.incomplete", "Stopped before the end");
    }

    /// Halves the largest unfinished slice; null when nothing can be split.
    private static Segment? SplitLargest(DownloadJob job)
    {
        var largest = job.Segments.Where(s => !s.Finished).OrderByDescending(s => s.Remaining).FirstOrDefault();
        if (largest == null || largest.Remaining < MinSplit * 2) return null;
        // The cut is measured from the end of the downloaded bytes, so the old slice keeps its
        // progress; with Start plus Done at 1 MiB and Remaining 8 MiB, the cut lands at 5 MiB.
        var middle = largest.Start + largest.Done + largest.Remaining / 2;
        var segment = new Segment { Start = middle, End = largest.End };
        largest.End = middle;
        job.Segments.Add(segment);
        // Keeps slices in file order after the new one is appended.
        job.Segments.Sort((a, b) => a.Start.CompareTo(b.Start));
        return segment;
    }

    /// Pulls one slice with Range requests until its end; transient errors
    /// retry from wherever it left off.
    private async Task WorkerAsync(DownloadJob job, string url, Segment segment, CancellationToken token)
    {
        for (var attempt = 1; ; attempt++)
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                // Each attempt asks only for bytes the slice still lacks; Range ends are
                // inclusive, hence End - 1.
                var from = segment.Start + segment.Done;
                request.Headers.Range = new(from, segment.End - 1);
                using var response = await SendWithRetry(request, token);
                // A 200 is accepted only for a slice starting at 0, where the full body begins
                // with the wanted bytes and CopyAsync stops at the slice end.
                if (response.StatusCode != HttpStatusCode.PartialContent
                    && !(segment.Start == 0 && response.StatusCode == HttpStatusCode.OK))
                    throw new DownloadException("dm.err.norange"); // server ignored the Range
                await using var input = await response.Content.ReadAsStreamAsync(token);
                await using var file = new FileStream(job.PartPath, FileMode.Open, FileAccess.Write,
                    FileShare.ReadWrite, 64 * 1024, true);
                file.Seek(from, SeekOrigin.Begin);
                await CopyAsync(job, segment, input, file, segment.End - segment.Start, token);
                return;
            }
            catch (Exception exception) when (!token.IsCancellationRequested && attempt < Retries
                && exception is not DownloadException { Code: "dm.err.norange" })
            {
                await Task.Delay(RetryDelay * attempt, token);
            }
    }

    /// <summary>
    /// The write cap is re-read from End on every pass, so a split that moves End mid-transfer
    /// stops the copy at the new boundary.
    /// </summary>
    private async Task CopyAsync(DownloadJob job, Segment segment, Stream input,
        Stream file, long limit, CancellationToken token)
    {
        var buffer = new byte[64 * 1024];
        while (segment.Done < limit)
        {
            var want = (int)Math.Min(buffer.Length, limit - segment.Done);
            // Each chunk waits on the shared limiter before reading, so one speed cap spans all
            // workers and jobs.
            await Limiter.WaitAsync(want, token);
            // A fresh 60-second linked source per read turns a silent connection into an
            // IOException that WorkerAsync retries, while a real pause still surfaces as
            // cancellation.
            using var stall = CancellationTokenSource.CreateLinkedTokenSource(token);
            stall.CancelAfter(TimeSpan.FromSeconds(60));
            int read;
            try { read = await input.ReadAsync(buffer.AsMemory(0, want), stall.Token); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                throw new IOException("Connection stalled");
            }
            if (read == 0)
            {
                if (limit == long.MaxValue) break; // whole-file body finished
                throw new IOException("Connection closed early");
            }
            // Example: if a split leaves 10,240 bytes of room while a 65,536-byte read arrives,
            // only 10,240 are written and the loop ends.
            var allowed = (int)Math.Min(read, segment.End - segment.Start - segment.Done);
            if (allowed <= 0) break;
            await file.WriteAsync(buffer.AsMemory(0, allowed), token);
            segment.Done += allowed;
            if (allowed < read) break; // a split moved the end of this slice
        }
    }

    public void Dispose()
    {
        // Runs end asynchronously, so the state saved next may still list them as Running; Load
        // turns those into Paused. The HttpClient is disposed even when the caller supplied it.
        lock (gate) foreach (var cts in running.Values) cts.Cancel();
        Save();
        http.Dispose();
    }

    /// <summary>
    /// Queues is nullable so a file without queues still loads and keeps the default Main queue.
    /// </summary>
    private sealed record State(List<DownloadJob> Jobs, List<DownloadQueue>? Queues,
        long SpeedLimit, int Connections);
}
