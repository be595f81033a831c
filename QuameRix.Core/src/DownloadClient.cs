using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuameRix.Core;

/// <summary>
/// Client for the download API. It handles the platform-dependent part of the protocol: sending the source, interpreting the answer and
/// transferring the file. Error messages are built by <c>DownloadErrors</c>.
/// <code>
///   POST {api}{path}  body {"url":...}
///   status: tunnel | redirect → url + filename
///           picker             → picker[] (multiple files) / audio
///           info               → metadata (e.g. thumbnail)
///           languages          → languages[] {code, auto} – answer to /subtitles without "lang";
///                                then a new POST /subtitles with "lang" set, which is answered by a tunnel
///           list               → title + entries[] {url, title} (only /list)
///           error              → error {code, context}
/// </code>
/// </summary>
public sealed class DownloadClient : IDisposable
{
    public static readonly Uri DefaultApi = new("https://api.taldalin.com/");

    private readonly HttpClient http;
    private readonly Uri api;
    private readonly string language;

    public DownloadClient(string version, string language, HttpMessageHandler? handler = null, Uri? api = null)
    {
        this.api = api ?? DefaultApi;
        this.language = language;
        http = new HttpClient(handler ?? new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            // Pooled connections are renewed every five minutes.
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        });
        // Without an infinite client timeout, HttpClient's default 100 seconds would cut off long
        // file transfers; PostAsync and each stream read impose their own deadlines instead.
        http.Timeout = Timeout.InfiniteTimeSpan; // Individual API calls have their own timeouts, and transferring large files can take a while.
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"QuameRix-Win/{version}");
        http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
    }

    private string Fail(string code, JsonNode? context = null) =>
        throw new DownloadException(code, DownloadErrors.Message(code, context, language));

    /// <summary>How long reading a response body may stay silent before the download fails as timed out.</summary>
    public TimeSpan StallTimeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <exception cref="DownloadException">If the API answered with something that's not a JSON object – chosen by the HTTP status code instead of leaking the internal JsonException to the user.</exception>
    public async Task<JsonObject> PostAsync(string path, JsonObject body, CancellationToken token)
    {
        // Linked to the caller's token so a user cancel still surfaces as cancellation, while the
        // 90-second limit is told apart by the exception filter below.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        HttpResponseMessage response;
        timeout.CancelAfter(TimeSpan.FromSeconds(90));
        try
        {
            using var content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
            response = await http.PostAsync(new Uri(api, path), content, timeout.Token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            Fail("dl.timed_out");
            throw; // unreachable, but it helps the compiler conclude that the rest of the flow doesn't come after this
        }
        catch (HttpRequestException)
        {
            Fail("dl.unreachable");
            throw;
        }
        using (response)
        {
            JsonObject? json = null;
            try
            {
                // Reading the body uses the caller's token, not the 90-second one, so only sending
                // and receiving headers are limited to 90 seconds.
                json = JsonNode.Parse(await response.Content.ReadAsStringAsync(token)) as JsonObject;
            }
            catch (JsonException)
            {
                // Empty answer or non-JSON (e.g. a gateway error) – handled below like any other unusable answer.
            }
            // A JSON array or scalar also ends up null here because of the "as JsonObject" cast,
            // so it is treated like an unreadable body.
            if (json == null)
                Fail(response.IsSuccessStatusCode ? "dl.unknown_response" : "dl.unreachable");
            // Fail always throws, so json is non-null by this point.
            return json!;
        }
    }

    private static string? Status(JsonObject json) => (string?)json["status"];
    private static string? Code(JsonObject json) => (string?)json["error"]?["code"];

    /// <summary>Returns a list of direct links. For a single link it's the tunnel itself, for a picker it's several files.</summary>
    public async Task<IReadOnlyList<(string Url, string? Filename)>> ResolveAsync(DownloadKind kind, string link,
        CancellationToken token)
    {
        var (path, body) = DownloadRequests.For(kind, link, language);
        var json = await PostAsync(path, body, token);

        // A failed request may have a fallback request; it is tried once.
        if (Status(json) == "error")
        {
            // Only one fallback request is made; if it also fails, its error answer falls through
            // to the status switch below.
            var retry = DownloadRequests.Fallback(body, Code(json));
            if (retry != null)
                json = await PostAsync(path, retry, token);
        }

        // Subtitles: /subtitles with just the url answers with the offered languages,
        // /subtitles with lang is answered by a tunnel that serves the file itself.
        if (kind == DownloadKind.Subtitles && Status(json) == "languages")
        {
            // A missing languages array, or entries without a code, still produce a list; an empty
            // list fails before PickSubtitle, which indexes offered[0].
            var offered = (json["languages"] as JsonArray ?? new JsonArray())
                .Select(l => (Code: (string?)l?["code"] ?? "", Auto: (bool?)l?["auto"] ?? false)).ToList();
            if (offered.Count == 0)
                Fail("dl.no_subtitles");
            var lang = PickSubtitle(offered, language);
            // The second request carries "lang", so the API answers with a tunnel instead of the
            // language list, and the switch below handles it.
            json = await PostAsync("subtitles", new JsonObject
            {
                ["url"] = link,
                ["lang"] = lang,
                ["format"] = "srt",
                ["track"] = body["track"]!.DeepClone()
            }, token);
        }

        // Thumbnail: the API answers with metadata; the thumbnail link is taken from it directly.
        if (kind == DownloadKind.Thumbnail && Status(json) == "info")
        {
            var thumb = (string?)json["thumbnail"];
            if (string.IsNullOrEmpty(thumb))
                Fail("dl.fetch.empty");
            var named = Links.SafeFileName((string?)json["title"], "thumbnail");
            // Example: the title "My Clip.mp4" becomes "My Clip (thumbnail).jpg", because the
            // extension of the sanitised name is dropped before the suffix is added.
            return [(thumb!, $"{Path.GetFileNameWithoutExtension(named)} (thumbnail).jpg")];
        }

        switch (Status(json))
        {
            case "tunnel" or "redirect":
                return [((string)json["url"]!, (string?)json["filename"])];
            case "picker":
                {
                    // Picker entries without a url are skipped; unlike RunAsync, an empty result
                    // is returned as is instead of failing.
                    var items = (json["picker"] as JsonArray ?? [])
                        .Select(p => (string?)p?["url"])
                        .OfType<string>()
                        .Select(u => (Url: u, Filename: (string?)null))
                        .ToArray();
                    return items.Concat((string?)json["audio"] is { } audio
                        ? [(audio, (string?)json["audioFilename"])]
                        : Array.Empty<(string Url, string? Filename)>()).ToArray();
                }
            case "error":
                throw new DownloadException(Code(json) ?? "dl.generic", DownloadErrors.Message(Code(json) ?? "dl.generic", json["error"]?["context"], language));
            default:
                Fail("dl.unknown_response");
                return [];
        }
    }

    /// <summary>Fetches all videos (/list) of a channel/playlist/profile in one call. Returns the container title and the entries – meant for building the picker, not for downloading itself.</summary>
    public async Task<(string Title, IReadOnlyList<(string Url, string Title)>)> ListAsync(string link, CancellationToken token)
    {
        var json = await PostAsync("list", new JsonObject { ["url"] = link, ["track"] = new JsonObject { ["source"] = "win-app", ["lang"] = language } }, token);
        // Empty container: the link itself as the only entry is easier for the picker to handle than an error code it has to translate.
        if (Status(json) == "error" && Code(json) is "dl.list_empty" or "error.api.list_empty")
            return ("", [(link, "")]);
        if (Status(json) != "list")
            Fail(Code(json) ?? "dl.unknown_response", json["error"]?["context"]);
        var entries = (json["entries"] as JsonArray ?? [])
            .Select(e => ((string?)e?["url"], (string?)e?["title"] ?? ""))
            .Where(e => e.Item1 != null)
            .Select(e => (e.Item1!, e.Item2))
            .ToArray();
        return ((string?)json["title"] ?? "", entries);
    }

    /// <summary>Runs a job: resolves the link and saves each file into <paramref name="folder"/>. <paramref name="progress"/> covers the whole job (0–1).</summary>
    public async Task<IReadOnlyList<string>> RunAsync(DownloadKind kind, string link, string folder,
        IProgress<double>? progress, CancellationToken token)
    {
        var (path, body) = DownloadRequests.For(kind, link, language);
        var json = await PostAsync(path, body, token);
        // For these kinds a failed request may have a fallback request, chosen by the error code; it is tried once.
        if ((kind == DownloadKind.Video || kind == DownloadKind.Mp3 || kind == DownloadKind.AudioOriginal) && Status(json) == "error")
        {
            var retry = DownloadRequests.Fallback(body, Code(json));
            if (retry != null)
                json = await PostAsync(path, retry, token);
        }

        if (kind == DownloadKind.VideoMax && Status(json) == "error")
        {
            var retry = DownloadRequests.Fallback(body, Code(json));
            if (retry != null)
                json = await PostAsync(path, retry, token);
        }

        if (kind == DownloadKind.Subtitles && Status(json) == "languages")
        {
            var offered = (json["languages"] as JsonArray ?? new JsonArray())
                .Select(l => (Code: (string?)l?["code"] ?? "", Auto: (bool?)l?["auto"] ?? false)).ToList();
            if (offered.Count == 0)
                Fail("dl.no_subtitles");
            var lang = PickSubtitle(offered, language);
            json = await PostAsync("subtitles", new JsonObject
            {
                ["url"] = link,
                ["lang"] = lang,
                ["format"] = "srt",
                ["track"] = body["track"]!.DeepClone()
            }, token);
        }

        if (kind == DownloadKind.Thumbnail && Status(json) == "info")
        {
            var thumb = (string?)json["thumbnail"];
            if (string.IsNullOrEmpty(thumb))
                Fail("dl.fetch.empty");
            var named = Links.SafeFileName((string?)json["title"], "thumbnail");
            return [await SaveAsync(new Uri(thumb!), folder, $"{Path.GetFileNameWithoutExtension(named)} (thumbnail).jpg", progress, token)];
        }

        switch (Status(json))
        {
            case "tunnel" or "redirect":
                return [await SaveAsync(new Uri((string)json["url"]!), folder, (string?)json["filename"], progress, token)];

            case "picker":
                {
                    var picker = json["picker"] as JsonArray ?? [];
                    var items = picker.Select(p => (string?)p?["url"]).OfType<string>().ToList();
                    if ((string?)json["audio"] is { } audio)
                        items.Add(audio);
                    if (items.Count == 0)
                        Fail("dl.fetch.empty");
                    var saved = new List<string>();
                    for (var i = 0; i < items.Count; i++)
                    {
                        var index = i;
                        // Each file's 0–1 progress is mapped into its share of the whole job: with
                        // 4 items, file index 2 at 50% reports (2 + 0.5) / 4 = 0.625.
                        var sub = new Progress<double>(f => progress?.Report((index + f) / items.Count));
                        // The fallback name is the 1-based, two-digit position ("01", "02" …),
                        // used when neither the API nor Content-Disposition gives a name.
                        saved.Add(await SaveAsync(new Uri(items[i]), folder, null, sub, token,
                            (index + 1).ToString("00")));
                    }
                    return saved;
                }
            case "error":
                Fail(Code(json) ?? "dl.generic", json["error"]?["context"]);
                return [];
            default:
                Fail("dl.unknown_response");
                return [];
        }
    }

    /// <summary>The subtitle track chosen by the user's UI language: an uploaded track in the language (or a variant, e.g. pt-PT for pt), then an uploaded
    /// English one, then an auto-generated track in the language, then an auto-generated English one, and finally the first offered. Public for tests.</summary>
    public static string PickSubtitle(IReadOnlyList<(string Code, bool Auto)> offered, string language)
    {
        // A variant matches by prefix plus a dash, so "pt" matches "pt-PT" but not "ptx"; with no
        // match, FirstOrDefault gives a default tuple whose Code is null, so the next search is
        // tried.
        static string? Find(string lang, bool auto, IReadOnlyList<(string Code, bool Auto)> offered) =>
            offered.FirstOrDefault(o => o.Auto == auto && (o.Code == lang || o.Code.StartsWith(lang + "-"))).Code;

        // offered must not be empty, or offered[0] throws; both callers check this first.
        return Find(language, false, offered) ?? Find("en", false, offered)
            ?? Find(language, true, offered) ?? Find("en", true, offered) ?? offered[0].Code;
    }

    /// <summary>Streams the file to disk. <paramref name="suggested"/> is the name from the API answer, otherwise we take it from the server's Content-Disposition.</summary>
    public async Task<string> SaveAsync(Uri url, string folder, string? suggested,
        IProgress<double>? progress, CancellationToken token, string fallback = "download")
    {
        // Only http(s) links are fetched; any other scheme in an API answer is rejected as an
        // unknown response.
        if (url.Scheme is not ("https" or "http"))
            Fail("dl.unknown_response");

        // ResponseHeadersRead lets the body be streamed to disk instead of buffered in memory.
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
            Fail("dl.expired"); // The tunnel link is no longer available.
        if (!response.IsSuccessStatusCode)
            Fail("dl.fetch.fail");

        var name = suggested
            ?? response.Content.Headers.ContentDisposition?.FileNameStar
            ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"');
        name = Links.SafeFileName(name, fallback);
        if (string.IsNullOrEmpty(Path.GetExtension(name)))
            name += Extension(response.Content.Headers.ContentType?.MediaType);

        var total = response.Content.Headers.ContentLength;
        // The reserved output is committed only after a complete, non-empty transfer; if it is
        // disposed without Commit, nothing is kept under the final name.
        using var output = new OutputNaming().ReserveNamed(folder, name);
        await using var input = await response.Content.ReadAsStreamAsync(token);
        var buffer = new byte[64 * 1024];
        long done = 0;
        var lastReport = DateTime.MinValue;
        int read;
        while ((read = await ReadWithStallAsync(input, buffer, token)) > 0)
        {
            await output.Stream.WriteAsync(buffer.AsMemory(0, read), token);
            done += read;
            // Progress is reported at most every 100 ms, so a fast transfer doesn't flood the UI
            // thread.
            if (DateTime.UtcNow - lastReport > TimeSpan.FromMilliseconds(100))
            {
                lastReport = DateTime.UtcNow;
                // Capped at 0.99 so 100% is reported only after Commit, even if the server's
                // Content-Length understates the size.
                progress?.Report(total is > 0
                    ? Math.Min(0.99, done / (double)total.Value)
                    // If the server doesn't say the size, the bar moves fast at the beginning and then slows down asymptotically.
                    // The final progress – 100% – is applied after the file has actually arrived in full.
                    : Math.Min(0.95, done / (done + 4_000_000.0)));
            }
        }
        // A zero-byte body is treated as a failure rather than saved as an empty file.
        if (done == 0)
            Fail("dl.empty");
        output.Commit();
        progress?.Report(1);
        return output.Path;
    }

    /// <summary>Reads one buffer. Each read gets its own deadline of <see cref="StallTimeout"/>, so a long transfer fails as timed out only when no bytes arrive,
    /// not when the whole transfer simply takes long.</summary>
    private async Task<int> ReadWithStallAsync(Stream input, byte[] buffer, CancellationToken token)
    {
        // A fresh deadline for every read: a slow but steady transfer never times out, only a
        // silence longer than StallTimeout.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(token);
        stall.CancelAfter(StallTimeout);
        try
        {
            return await input.ReadAsync(buffer, stall.Token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            Fail("dl.timed_out");
            throw; // unreachable, but it helps the compiler conclude that the rest of the flow doesn't come after this
        }
    }

    /// <summary>When the server (or we) names the file, we keep its extension, otherwise the type from Content-Type is used.</summary>
    private static string Extension(string? mime) => mime switch
    {
        "video/mp4" => ".mp4",
        "video/webm" => ".webm",
        "audio/mpeg" => ".mp3",
        "audio/mp4" => ".m4a",
        "audio/ogg" => ".ogg",
        "audio/opus" => ".opus",
        "image/jpeg" => ".jpg",
        "image/png" => ".png",
        "image/webp" => ".webp",
        "image/gif" => ".gif",
        "text/plain" or "application/x-subrip" => ".srt",
        _ => ""
    };

    public void Dispose() => http.Dispose();
}
