/*
 * Pure helpers for the update protocol: a fixed rollout bucket per install id, the check URL,
 * version comparison, validation of the server's JSON offer, and SHA-256 plus Ed25519 checks on a
 * downloaded installer. Parse only checks that an offer is well formed and newer. The signature is
 * checked later by Verify against the file on disk, using the same version and hash strings.
 * Nothing here keeps state.
 */
namespace QuameRix.Core;

public static class UpdateLogic
{
    /// <summary>
    /// Gives each install id a number from 0 to 99 that is the same on every run: the first two
    /// SHA-256 bytes form a 16-bit value taken modulo 100, so bytes 0x01 0x02 give 258 and bucket
    /// 58.
    /// </summary>
    public static int Bucket(string installId)
    {
        byte[] hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(installId));
        return ((hash[0] << 8) | hash[1]) % 100;
    }

    /// <summary>
    /// The path is resolved relative to api, so it is appended only when api ends with a slash; any
    /// language other than "ar" is sent as "en".
    /// </summary>
    public static Uri CheckUri(Uri api, string version, int bucket, string language)
        => new Uri(api, "v1/update/win?v=" + Uri.EscapeDataString(version) + "&b=" + bucket.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + "&lang=" + (language == "ar" ? "ar" : "en"));

    public static bool IsNewer(string candidate, string current)
    {
        int[]? a = ParseParts(candidate), b = ParseParts(current);
        if (a == null || b == null) return false;
        for (int i = 0; i < 4; i++)
        {
            if (a[i] != b[i]) return a[i] > b[i];
        }
        return false;
    }

    internal static int[]? ParseParts(string v)
    {
        // Anything after the first '+' or '-' is dropped, so "1.2.3-beta" reads as 1.2.3.
        // NumberStyles.None refuses signs and inner spaces, and an empty part or a value above
        // int.MaxValue makes the result null.
        string[] parts = v.Split('+', '-')[0].Trim().Split('.');
        if (parts.Length is < 1 or > 4) return null;
        int[] n = new int[4];
        for (int i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out n[i])) return null;
        }
        return n;
    }

    public static UpdateOffer? Parse(string json, string currentVersion, Uri api, bool allowLoopbackHttp = false)
    {
        try
        {
            if (System.Text.Json.Nodes.JsonNode.Parse(json) is not System.Text.Json.Nodes.JsonObject root
                || root["update"] is not System.Text.Json.Nodes.JsonObject u) return null;
            // A field of the wrong JSON type makes these casts throw InvalidOperationException,
            // which the catch turns into null; a missing size becomes -1 and is refused below.
            string version = (string?)u["version"] ?? "";
            string sha = ((string?)u["sha256"] ?? "").ToLowerInvariant();
            string sig = (string?)u["sig"] ?? "";
            long size = u["size"] is System.Text.Json.Nodes.JsonValue sizeValue
                && sizeValue.TryGetValue(out long parsed) ? parsed : -1;
            int build = u["build"] is System.Text.Json.Nodes.JsonValue buildValue
                && buildValue.TryGetValue(out int b) ? b : 0;
            if (!IsNewer(version, currentVersion)) return null;
            if (sha.Length != 64 || !sha.All(Uri.IsHexDigit) || size is <= 0 or > 2147483648) return null;
            // The signature is only decoded here to check that it is 64 bytes long; the offer
            // keeps the original text for Verify after download.
            byte[]? signature = Base64(sig);
            if (signature is not { Length: 64 }) return null;
            // A relative url resolves against api; plain http passes only for loopback hosts and
            // only when the caller opts in.
            if (!Uri.TryCreate(api, (string?)u["url"] ?? "", out Uri? url)) return null;
            bool secure = url.Scheme == Uri.UriSchemeHttps
                || (allowLoopbackHttp && url.Scheme == Uri.UriSchemeHttp && url.IsLoopback);
            if (!secure) return null;
            bool mandatory = u["mandatory"] is System.Text.Json.Nodes.JsonValue mandatoryValue
                && mandatoryValue.TryGetValue(out bool m) && m;
            string notes = u["notes"] is System.Text.Json.Nodes.JsonValue notesValue
                && notesValue.TryGetValue(out string? note) ? note ?? "" : "";
            return new UpdateOffer(version, build, url, size, sha, sig, mandatory,
                notes.Length > 2000 ? notes[..2000] : notes);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    public static string Message(string version, string sha256) => "quamerix-win|" + version + "|" + sha256.ToLowerInvariant();

    /// <summary>
    /// Keys that are not 32 bytes and signatures that do not decode to 64 bytes are rejected before
    /// BouncyCastle runs; an ArgumentException from key setup also counts as invalid.
    /// </summary>
    public static bool SignatureValid(string version, string sha256, string sig, byte[] publicKey)
    {
        if (publicKey.Length != 32) return false;
        byte[]? sigBytes = Base64(sig);
        if (sigBytes is not { Length: 64 }) return false;
        try
        {
            Org.BouncyCastle.Crypto.Signers.Ed25519Signer ed = new();
            ed.Init(false, new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters(publicKey, 0));
            byte[] msg = System.Text.Encoding.UTF8.GetBytes(Message(version, sha256));
            ed.BlockUpdate(msg, 0, msg.Length);
            return ed.VerifySignature(sigBytes);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public static string FileSha256(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(fs));
    }

    /// <summary>
    /// The file's hash must equal the offered hash, and the signature must cover that same hash and
    /// version, which ties the bytes on disk to the signed release.
    /// </summary>
    public static bool Verify(string file, string version, string sha256, string sig, byte[] publicKey)
        => File.Exists(file) && string.Equals(FileSha256(file), sha256, StringComparison.OrdinalIgnoreCase)
           && SignatureValid(version, sha256, sig, publicKey);

    public static byte[]? Base64(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Accepts URL-safe characters and missing padding: an 86-character unpadded signature gets
        // (4 - 86 % 4) % 4 = 2 '=' signs, making the usual 88.
        string t = s.Trim().Replace('-', '+').Replace('_', '/');
        t += new string('=', (4 - t.Length % 4) % 4);
        try
        {
            return Convert.FromBase64String(t);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
