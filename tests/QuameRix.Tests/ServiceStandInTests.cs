/*
 * Drives the download, licence, account, policy and update clients against a LoopbackServer that
 * serves a temporary folder. The constructor fills that folder with named files of 300,000 bytes
 * whose pattern depends on the name's length, so comparing bytes catches a wrong file being saved.
 * Each test gets its own folders and server, and Dispose removes both folders.
 */
using QuameRix.Stubs;

namespace QuameRix.Tests;

/// <summary>Link downloads, licensing, policy and updates against the loopback stand-in server.</summary>
public sealed class ServiceStandInTests : IDisposable
{
    private readonly string served = Directory.CreateTempSubdirectory("quamerix-served-").FullName;
    private readonly string saved = Directory.CreateTempSubdirectory("quamerix-saved-").FullName;
    private readonly LoopbackServer server;

    public ServiceStandInTests()
    {
        Directory.CreateDirectory(Path.Combine(served, "playlist"));
        foreach (var name in new[] { "clip.mp4", "clip.jpg", "clip.en.srt", "clip.ar.srt", "song.mp3", "playlist/one.mp4", "playlist/two.mp4" })
            File.WriteAllBytes(Path.Combine(served, name), [.. Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7 + name.Length))]);
        server = new LoopbackServer(served);
    }

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(served, true);
        Directory.Delete(saved, true);
    }

    /// <summary>
    /// Served files live under files/ at the server root.
    /// </summary>
    private string Link(string name) => new Uri(server.Root, "files/" + name).ToString();

    [Theory]
    [InlineData("dl.video", "clip.mp4", "clip.mp4", "clip.mp4")]
    [InlineData("dl.mp3", "song.mp3", "song.mp3", "song.mp3")]
    [InlineData("dl.thumb", "clip.mp4", "clip.jpg", "clip (thumbnail).jpg")]
    [InlineData("dl.subs", "clip.mp4", "clip.en.srt", "clip.en.srt")]
    public async Task LinkDownloadSavesTheServedFile(string id, string link, string file, string name)
    {
        using var client = new DownloadClient("1.0", "en", api: server.Root);

        var files = await client.RunAsync(DownloadActions.Kind(id), Link(link), saved, null, default);

        // The saved name comes from the action, for example a thumbnail of clip.mp4 becomes "clip
        // (thumbnail).jpg".
        Assert.Equal(Path.Combine(saved, name), Assert.Single(files));
        Assert.Equal(File.ReadAllBytes(Path.Combine(served, file)), File.ReadAllBytes(files[0]));
    }

    [Fact]
    public async Task DownloadManagerFetchesWhatTheApiResolvesAndFailsWithItsRefusal()
    {
        using var client = new DownloadClient("1.0", "en", api: server.Root);
        // The manager's resolver asks the client and takes the first item it returns.
        using var manager = new DownloadManager(Path.Combine(saved, "downloads.json"), null, "QuameRix-Win/1.0",
            async (job, token) => (await client.ResolveAsync(job.ApiKind!.Value, job.Url, token))[0]);
        var good = manager.Add(Link("clip.mp4"), saved, false, DownloadKind.Video);
        var gone = manager.Add(Link("missing.mp4"), saved, false, DownloadKind.Video);

        await manager.RunAsync(good);
        await manager.RunAsync(gone);

        Assert.Equal((JobState.Completed, Path.Combine(saved, "clip.mp4")), (good.State, good.FinalPath));
        Assert.Equal(File.ReadAllBytes(Path.Combine(served, "clip.mp4")), File.ReadAllBytes(good.FinalPath));
        Assert.Equal(JobState.Failed, gone.State);
        // A file the server does not have fails the job with the fetch-empty message.
        Assert.Equal(DownloadErrors.Message("error.api.fetch.empty", null, "en"), gone.Error);
    }

    [Fact]
    public async Task PlaylistListsItsEntries()
    {
        using var client = new DownloadClient("1.0", "en", api: server.Root);

        var (title, entries) = await client.ListAsync(Link("playlist"), default);

        Assert.Equal("playlist", title);
        // Entries come back in folder order, each with its link and its name without extension.
        Assert.Equal([(Link("playlist/one.mp4"), "one"), (Link("playlist/two.mp4"), "two")], entries);
    }

    /// <summary>
    /// The server refuses the licence and account calls, serves no usable policy and offers no
    /// update. The test checks that none of these outcomes writes to the store.
    /// </summary>
    [Fact]
    public async Task LicenceServiceRefusesAndNothingIsStored()
    {
        using var http = new HttpClient();
        var store = new Store();
        var license = new LicenseService(store, "device-1");
        var policy = new PolicyService(store, license.PublicKey, "1.0.0", _ => { });

        var refused = await Assert.ThrowsAsync<LicenseException>(() =>
            license.ActivateAsync(new LicenseClient(http, new Uri(server.Root, "v1/license/")), "QMX-1234", "pc", "1.0.0"));
        var account = await Assert.ThrowsAsync<LicenseException>(() =>
            new AccountClient(http, server.Root).StartAsync("device-1", "pc", "1.0.0"));
        await policy.RefreshAsync(http, server.Root);
        // allowLoopbackHttp lets the updater use the plain-http loopback address.
        var update = await new Updater(http, Path.Combine(saved, "updates"), license.PublicKey, server.Root, "1.0.0",
            allowLoopbackHttp: true).CheckAsync(0, "en");

        Assert.Equal(("invalid_serial", "access_denied"), (refused.Code, account.Code));
        Assert.Empty(store.Values);
        Assert.Same(PolicyDocument.Default, policy.Current);
        Assert.Equal(Updater.Outcome.UpToDate, update);
    }

    /// <summary>
    /// Setting null removes the key, so a cleared value leaves no entry behind. Get returns null
    /// for a missing key.
    /// </summary>
    private sealed class Store : ILicenseStore
    {
        public readonly Dictionary<string, string> Values = [];
        public string Get(string key) => Values.GetValueOrDefault(key)!;
        public void Set(string key, string value)
        {
            if (value is null) Values.Remove(key); else Values[key] = value;
        }
    }
}
