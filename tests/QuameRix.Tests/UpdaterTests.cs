using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuameRix.Tests;

public class UpdaterTests
{
    // The key UpdateService ships with: no key or signature is minted here.
    static readonly byte[] ProductKey = UpdateLogic.Base64("eXB96Bz2WUFEzEXZe0WP3PNtGchrPmZ0i8XMU6QDzdg=")!;
    static readonly string Unsigned = Convert.ToBase64String(new byte[64]);
    static readonly byte[] Installer = Encoding.ASCII.GetBytes("MZ stand-in installer bytes");

    /// <summary>Answers the update check with an offer of the given version, on a free loopback
    /// port, and serves the installer; returns the outcome and the paths asked for.</summary>
    static async Task<(Updater.Outcome Outcome, List<string> Asked)> Check(string folder, string current, string offered)
    {
        var offer = JsonSerializer.Serialize(new { update = new { version = offered, url = "setup.exe", size = Installer.Length,
            sha256 = Convert.ToHexStringLower(SHA256.HashData(Installer)), sig = Unsigned } });
        var asked = new List<string>();
        var (listener, api) = Loopback.Serve(async context =>
        {
            lock (asked) asked.Add(context.Request.Url!.PathAndQuery);
            var body = context.Request.Url.AbsolutePath == "/setup.exe" ? Installer : Encoding.UTF8.GetBytes(offer);
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });
        using var _ = listener;
        using var http = new HttpClient(new HttpClientHandler { UseProxy = false });
        var outcome = await new Updater(http, folder, ProductKey, api, current, allowLoopbackHttp: true).CheckAsync(7, "ar");
        return (outcome, asked);
    }

    [Fact]
    public async Task NoNewerVersionIsUpToDate()
    {
        using var dir = new TempDir();
        // 1.9.9 reads newer as text but is older by number.
        var (outcome, asked) = await Check(dir.File("updates"), "1.10.0", "1.9.9");
        Assert.Equal(Updater.Outcome.UpToDate, outcome);
        Assert.Equal(["/v1/update/win?v=1.10.0&b=7&lang=ar"], asked);
        Assert.False(Directory.Exists(dir.File("updates")));
    }

    [Fact]
    public async Task ANewerOfferThatDoesNotVerifyIsRefusedAndNothingIsStaged()
    {
        using var dir = new TempDir();
        var folder = dir.File("updates");
        var (outcome, asked) = await Check(folder, "1.10.0", "1.10.1");
        Assert.Equal(Updater.Outcome.Refused, outcome);
        Assert.Equal("/setup.exe", asked[^1]);
        // The checked download is deleted, and no ready.json points at anything.
        Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
    }
}
