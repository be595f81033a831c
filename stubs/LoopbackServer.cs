// Stands in for the outside servers the program names as fixed addresses: the download API
// (DownloadClient.DefaultApi), the licence and account service (LicenseConfig.Api/Root), the
// policy service and the update check. One HttpListener on 127.0.0.1 with a free port.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace QuameRix.Stubs;

/// <summary>
/// Routes under <see cref="Root"/>:
/// <code>
///   GET  files/{path}                 a file from the folder (Range honoured)
///   POST /                            tunnel to a files/ link that names a file
///   POST info                         title + thumbnail: {stem}.jpg beside the file
///   POST subtitles                    languages from {stem}.{lang}.srt; with "lang", a tunnel to it
///   POST list                         entries for a files/ link that names a folder
///   POST v1/license/*, v1/account/*   {"ok": false, "error": ...}
///   GET  v1/update/win                no newer version
///   anything else                     404 (so no signed policy either)
/// </code>
/// Anything the download API cannot resolve gets error.api.fetch.empty.
/// </summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly string folder;

    public LoopbackServer(string folder)
    {
        this.folder = Path.GetFullPath(folder);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Root = new Uri($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add(Root.ToString());
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public Uri Root { get; }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(async () =>
            {
                try { await AnswerAsync(context.Request, context.Response); }
                catch (Exception e) when (e is HttpListenerException or IOException) { }
                finally { context.Response.Close(); }
            });
        }
    }

    private async Task AnswerAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        var path = request.Url!.AbsolutePath.TrimStart('/');
        if (request.HttpMethod == "GET" && path.StartsWith("files/") && Local(request.Url) is { } file && File.Exists(file))
        {
            await SendFileAsync(file, request, response);
            return;
        }
        if (request.HttpMethod == "GET" && path == "v1/update/win")
        {
            await SendAsync(response, 200, new JsonObject { ["update"] = null });
            return;
        }
        if (request.HttpMethod != "POST")
        {
            response.StatusCode = 404;
            return;
        }
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var body = JsonNode.Parse(await reader.ReadToEndAsync()) as JsonObject ?? [];
        if (path.StartsWith("v1/license/") || path.StartsWith("v1/account/"))
        {
            await SendAsync(response, 403, new JsonObject
            {
                ["ok"] = false,
                ["error"] = path.StartsWith("v1/license/") ? "invalid_serial" : "access_denied",
            });
            return;
        }
        if (path is not ("" or "info" or "subtitles" or "list"))
        {
            response.StatusCode = 404;
            return;
        }
        var link = (string?)body["url"] ?? "";
        await SendAsync(response, 200, Resolve(path, link, (string?)body["lang"]) ?? new JsonObject
        {
            ["status"] = "error",
            ["error"] = new JsonObject { ["code"] = "error.api.fetch.empty" },
        });
    }

    /// <summary>The download API's answer, or null when the link names nothing here.</summary>
    private JsonObject? Resolve(string path, string link, string? lang)
    {
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || Local(uri) is not { } local) return null;
        if (path == "list")
            return Directory.Exists(local)
                ? new JsonObject
                {
                    ["status"] = "list",
                    ["title"] = Path.GetFileName(local.TrimEnd('/')),
                    ["entries"] = new JsonArray([.. Directory.GetFiles(local).Order(StringComparer.Ordinal)
                        .Select(f => new JsonObject
                        {
                            ["url"] = new Uri(new Uri(uri.AbsoluteUri.TrimEnd('/') + "/"), Uri.EscapeDataString(Path.GetFileName(f))).ToString(),
                            ["title"] = Path.GetFileNameWithoutExtension(f),
                        })]),
                }
                : null;
        if (!File.Exists(local)) return null;
        var stem = Path.GetFileNameWithoutExtension(local);
        string Beside(string name) => new Uri(uri, Uri.EscapeDataString(name)).ToString();
        switch (path)
        {
            case "info":
                return File.Exists(Path.ChangeExtension(local, ".jpg"))
                    ? new JsonObject { ["status"] = "info", ["title"] = stem, ["thumbnail"] = Beside(stem + ".jpg") }
                    : null;
            case "subtitles" when lang is null:
                var tracks = Directory.GetFiles(Path.GetDirectoryName(local)!, stem + ".*.srt")
                    .Select(f => Path.GetFileNameWithoutExtension(f)[(stem.Length + 1)..]).Order(StringComparer.Ordinal)
                    .Select(code => (JsonNode)new JsonObject { ["code"] = code, ["auto"] = false }).ToArray();
                return tracks.Length > 0 ? new JsonObject { ["status"] = "languages", ["languages"] = new JsonArray(tracks) } : null;
            case "subtitles":
                var track = $"{stem}.{lang}.srt";
                return File.Exists(Path.Combine(Path.GetDirectoryName(local)!, track))
                    ? new JsonObject { ["status"] = "tunnel", ["url"] = Beside(track), ["filename"] = track }
                    : null;
            default:
                return new JsonObject { ["status"] = "tunnel", ["url"] = link, ["filename"] = Path.GetFileName(local) };
        }
    }

    /// <summary>The folder path a files/ link on this server names, or null.</summary>
    private string? Local(Uri uri)
    {
        if (uri.Authority != Root.Authority || !uri.AbsolutePath.StartsWith("/files/")) return null;
        var local = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath[7..])));
        return local.StartsWith(folder) ? local : null;
    }

    private static async Task SendFileAsync(string file, HttpListenerRequest request, HttpListenerResponse response)
    {
        var bytes = await File.ReadAllBytesAsync(file);
        long from = 0, to = bytes.Length - 1;
        response.AddHeader("Accept-Ranges", "bytes");
        if (request.Headers["Range"] is { } range && range.StartsWith("bytes="))
        {
            var parts = range[6..].Split('-');
            from = long.Parse(parts[0]);
            if (parts[1].Length > 0) to = Math.Min(to, long.Parse(parts[1]));
            response.StatusCode = 206;
            response.AddHeader("Content-Range", $"bytes {from}-{to}/{bytes.Length}");
        }
        response.ContentLength64 = to - from + 1;
        await response.OutputStream.WriteAsync(bytes.AsMemory((int)from, (int)(to - from + 1)));
    }

    private static async Task SendAsync(HttpListenerResponse response, int status, JsonObject json)
    {
        var bytes = Encoding.UTF8.GetBytes(json.ToJsonString());
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }

    public void Dispose() => listener.Close();
}
