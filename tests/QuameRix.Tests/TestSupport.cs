using System.Net;
using System.Net.Sockets;

namespace QuameRix.Tests;

/// <summary>An in-memory licence store; a null value removes the key, as the Windows store does.</summary>
sealed class MemoryStore : ILicenseStore
{
    public readonly Dictionary<string, string> Values = [];
    public string Get(string key) => Values.GetValueOrDefault(key)!;
    public void Set(string key, string value)
    {
        if (value is null) Values.Remove(key); else Values[key] = value;
    }
}

/// <summary>Answers every request with the given function and records what was asked.</summary>
sealed class StubHandler(Func<HttpRequestMessage, (HttpStatusCode Status, string Body)> answer) : HttpMessageHandler
{
    public readonly List<(string Uri, string Body)> Requests = [];
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        Requests.Add((request.RequestUri!.ToString(), request.Content is null ? "" : await request.Content.ReadAsStringAsync(token)));
        var (status, body) = answer(request);
        return new HttpResponseMessage(status) { Content = new StringContent(body) };
    }
}

/// <summary>A fresh folder under the temp path, removed on dispose.</summary>
sealed class TempDir : IDisposable
{
    public readonly string Path = Directory.CreateTempSubdirectory("quamerix-").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

/// <summary>An HttpListener on a free 127.0.0.1 port that hands each request to answer in turn; closing it stops the loop.</summary>
static class Loopback
{
    public static (HttpListener Listener, Uri Root) Serve(Func<HttpListenerContext, Task> answer)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var root = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(root.ToString());
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
                await answer(context);
            }
        });
        return (listener, root);
    }
}
