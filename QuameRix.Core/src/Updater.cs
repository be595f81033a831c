/*
 * CheckAsync asks the server for an offer, downloads the installer into a ".part" file that later
 * checks resume, verifies it, renames it and records it in ready.json. Ready reads that record and
 * verifies the file again on every call. MarkApplying writes applying.json with the running and
 * target versions. On a later start, JustUpdated reads that marker and, when the running version
 * matches the target, removes the staged files. All state lives in the folder, and one semaphore
 * keeps checks from overlapping.
 */
using System.Security.Cryptography;

namespace QuameRix.Core;

/// Check, download, verify and stage an update. Nothing here touches the install folder.
public sealed class Updater
{
    /// <summary>
    /// Disabled means the key is not 32 bytes, Busy that another check holds the gate, and Refused
    /// that the download failed the hash or signature check. Failed covers HTTP, IO and
    /// cancellation.
    /// </summary>
    public enum Outcome { UpToDate, Ready, Failed, Refused, Busy, Disabled }

    private readonly HttpClient http;
    private readonly string folder;
    private readonly byte[] publicKey;
    private readonly Uri api;
    private readonly string currentVersion;
    private readonly Action<string>? log;
    private readonly bool allowLoopbackHttp;
    /// <summary>
    /// One permit, and CheckAsync waits zero time for it, so a second concurrent call returns Busy
    /// instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public Updater(HttpClient http, string folder, byte[] publicKey, Uri api, string currentVersion,
        Action<string>? log = null, bool allowLoopbackHttp = false)
    {
        this.http = http;
        this.folder = folder;
        this.publicKey = publicKey;
        this.api = api;
        this.currentVersion = currentVersion;
        this.log = log;
        this.allowLoopbackHttp = allowLoopbackHttp;
    }

    private string ReadyPath => Path.Combine(folder, "ready.json");

    private string AppliedPath => Path.Combine(folder, "applying.json");

    private void Log(string message) => log?.Invoke("Update: " + message);

    public async Task<Outcome> CheckAsync(int bucket, string language, CancellationToken cancel = default)
    {
        // Checked before the gate is taken, so this return needs no release.
        if (publicKey.Length != 32) { Log("no public key, updates off"); return Outcome.Disabled; }
        if (!await gate.WaitAsync(0, cancel).ConfigureAwait(false)) return Outcome.Busy;
        try
        {
            Uri check = UpdateLogic.CheckUri(api, currentVersion, bucket, language);
            string body;
            using (HttpResponseMessage response = await http.GetAsync(check, cancel).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode) { Log("check HTTP " + (int)response.StatusCode); return Outcome.Failed; }
                body = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
            }
            // Parse returns null both when no update exists and when the offer is malformed, and
            // both are logged as up to date.
            UpdateOffer? offer = UpdateLogic.Parse(body, currentVersion, api, allowLoopbackHttp);
            if (offer is null)
            {
                Log("up to date (" + currentVersion + ")");
                return Outcome.UpToDate;
            }
            ReadyUpdate? already = Ready();
            // Ready verifies the staged file again and may discard it, so only a verified
            // installer of the same version skips the download.
            if (already is not null && already.Version == offer.Version) return Outcome.Ready;

            Directory.CreateDirectory(folder);
            // For version 2.1.0 this is "QuameRix-Setup-2.1.0-x64.exe"; the ".part" file is kept
            // after a failed attempt so the next check can resume it.
            string file = Path.Combine(folder, "QuameRix-Setup-" + offer.Version + "-x64.exe");
            string part = file + ".part";
            if (!await DownloadAsync(offer, part, cancel).ConfigureAwait(false)) return Outcome.Failed;
            if (!UpdateLogic.Verify(part, offer.Version, offer.Sha256, offer.Sig, publicKey))
            {
                Log("refused " + offer.Version + ": hash or signature does not match");
                TryDelete(part);
                return Outcome.Refused;
            }
            // The final name is written only after verification, and ready.json is written only
            // after the move.
            File.Move(part, file, true);
            var ready = new ReadyUpdate(offer.Version, file, offer.Sha256, offer.Sig, offer.Mandatory, offer.Notes);
            File.WriteAllText(ReadyPath, System.Text.Json.JsonSerializer.Serialize(ready));
            // StartsWith keeps the new installer and deletes other versions' files, including
            // their .part files; "QuameRix-Setup-2.10-x64.exe" does not start with the 2.1 name
            // and is removed.
            foreach (string old in Directory.EnumerateFiles(folder, "QuameRix-Setup-*.exe*")
                .Where(f => !f.StartsWith(file, StringComparison.OrdinalIgnoreCase))) TryDelete(old);
            Log("ready " + offer.Version + (offer.Mandatory ? " (mandatory)" : ""));
            return Outcome.Ready;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException
            or TaskCanceledException or OperationCanceledException or System.Text.Json.JsonException)
        {
            Log("failed: " + ex.GetType().Name);
            return Outcome.Failed;
        }
        finally { gate.Release(); }
    }

    private async Task<bool> DownloadAsync(UpdateOffer offer, string part, CancellationToken cancel)
    {
        // Resume example: with size 1000 and 400 bytes on disk, the request asks for bytes from
        // 400 onward, and a 206 reply is appended with the count starting at 400.
        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (have > offer.Size) { TryDelete(part); have = 0; }
        // A part of exactly the announced size is treated as complete; the caller still verifies
        // it.
        if (have == offer.Size) return true;

        using var request = new HttpRequestMessage(HttpMethod.Get, offer.Url);
        if (have > 0) request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(have, null);
        using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel)
            .ConfigureAwait(false);
        // A 416 reply deletes the part, so the next check starts from zero.
        if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            TryDelete(part);
            Log("range refused, restarting");
            return false;
        }
        if (!response.IsSuccessStatusCode) { Log("download HTTP " + (int)response.StatusCode); return false; }
        // If the server ignores Range and answers 200, FileMode.Create below rewrites the file
        // from the start.
        bool append = have > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent;
        if (have > 0 && !append) Log("server sent the whole file, restarting");
        await using (Stream source = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false))
        await using (var target = new FileStream(part, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var buffer = new byte[81920];
            long total = append ? have : 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancel).ConfigureAwait(false)) > 0)
            {
                total += read;
                // The chunk that would pass the announced size is not written, so the file ends
                // short and the check below keeps it for a later resume.
                if (total > offer.Size) { Log("file larger than announced"); break; }
                await target.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
            }
        }
        long size = new FileInfo(part).Length;
        if (size != offer.Size) { if (size > offer.Size) TryDelete(part); Log("incomplete " + size + "/" + offer.Size + ", will resume"); return false; }
        return true;
    }

    public ReadyUpdate? Ready()
    {
        try
        {
            if (!File.Exists(ReadyPath)) return null;
            ReadyUpdate? ready = System.Text.Json.JsonSerializer.Deserialize<ReadyUpdate>(File.ReadAllText(ReadyPath));
            // A staged version no newer than the running one, for example after it was installed,
            // is discarded.
            if (ready is null || !UpdateLogic.IsNewer(ready.Version, currentVersion))
            {
                Discard();
                return null;
            }
            // The file is hashed again on each call, so a change on disk since staging is caught,
            // at a cost that grows with file size.
            if (!UpdateLogic.Verify(ready.File, ready.Version, ready.Sha256, ready.Sig, publicKey))
            {
                Log("ready file failed re-verification");
                Discard();
                return null;
            }
            return ready;
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void MarkApplying(ReadyUpdate ready)
    {
        try
        {
            // Write failures are ignored; without the marker, JustUpdated later returns null.
            File.WriteAllText(AppliedPath, System.Text.Json.JsonSerializer.Serialize(new { from = currentVersion, to = ready.Version }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public string? JustUpdated()
    {
        try
        {
            if (!File.Exists(AppliedPath)) return null;
            string? to = (string?)System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(AppliedPath))?["to"];
            // The marker is deleted before the comparison, so a successful update is reported at
            // most once.
            TryDelete(AppliedPath);
            if (to != currentVersion) return null;
            Discard();
            return to;
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Discard()
    {
        TryDelete(ReadyPath);
        try
        {
            // Removes every setup file, including .part files; a missing folder raises an
            // IOException subtype, which is ignored.
            foreach (string old in Directory.EnumerateFiles(folder, "QuameRix-Setup-*")) TryDelete(old);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// File.Delete does nothing for a missing file; IO and access errors are ignored so cleanup
    /// never stops the caller.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
