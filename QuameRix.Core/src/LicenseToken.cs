using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace QuameRix.Core;

/// <summary>
/// The v1 licence token: two unpadded base64url segments — the claims, then a raw
/// 64-byte Ed25519 signature over the text of the first segment. Verify first, then
/// parse the decoded claim bytes.
/// </summary>
public sealed record LicenseToken(string Raw, int V, string Lic, string Did, string Plan, string St,
                                  long Iat, long Rfa, long Exp)
{
    /// <summary>Optional claims. A token without them decodes them to 0, never to junk.</summary>
    public int PolicyRev { get; init; }
    /// <summary>
    /// Off is clamped to 0..3650 and PolicyRev to 0 and up at parse time, so a negative or huge
    /// claim never reaches callers.
    /// </summary>
    public int Off { get; init; }
    public long End { get; init; }

    /// <summary>Verify-then-parse. Null on any failure: malformed segments, bad
    /// signature, or unsupported version.</summary>
    public static LicenseToken? Parse(string raw, byte[] publicKey)
    {
        // Any failure here, before or after verification, yields null; callers never see a partial
        // token.
        if (string.IsNullOrEmpty(raw)) return null;
        var segments = raw.Split('.');
        if (segments.Length != 2) return null;
        try
        {
            // Both segments are decoded before verifying so that malformed base64 in either one
            // rejects the token early.
            var claimBytes = B64Url(segments[0]);
            var sigBytes = B64Url(segments[1]);
            // The length check is part of verification — the verifier must not be handed
            // more or less than 64 raw bytes (RFC 8032 §5.1.7).
            if (claimBytes == null || sigBytes == null || sigBytes.Length != 64) return null;
            if (!Verifies(segments[0], sigBytes, publicKey)) return null;

            // JSON is only parsed after the signature holds; any "v" other than 1, or a
            // non-object, is rejected.
            if (JsonNode.Parse(claimBytes) is not JsonObject o || (int?)o["v"] != 1) return null;
            return new LicenseToken(
                raw,
                1,
                (string?)o["lic"] ?? "",
                (string?)o["did"] ?? "",
                (string?)o["plan"] ?? "",
                (string?)o["st"] ?? "",
                Num(o["iat"]),
                Num(o["rfa"]),
                Num(o["exp"]))
            {
                PolicyRev = (int)Math.Clamp(Num(o["policyRev"]), 0, int.MaxValue),
                Off = (int)Math.Clamp(Num(o["off"]), 0, 3_650),
                End = Num(o["end"])
            };
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException or InvalidOperationException)
        {
            // A wrong-length public key or a non-object JSON root throws one of these types, and
            // it is turned into null like any other bad input.
            return null;
        }
    }

    /// <summary>Ed25519 check of a signature over the envelope's first segment.</summary>
    public static bool Verifies(string firstSegment, byte[] signature, byte[] publicKey)
    {
        var verifier = new Ed25519Signer();
        verifier.Init(forSigning: false, new Ed25519PublicKeyParameters(publicKey, 0));
        // The signature covers the ASCII text of the first segment as sent, not the decoded
        // claims, so re-encoding the claims would break verification.
        var signedBytes = Encoding.UTF8.GetBytes(firstSegment);
        verifier.BlockUpdate(signedBytes, 0, signedBytes.Length);
        return verifier.VerifySignature(signature);
    }

    /// <summary>Unpadded base64url → standard base64 → decode; null if it isn't valid base64.</summary>
    public static byte[]? B64Url(string s)
    {
        var b64 = s.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four, e.g. length 43 gets one "=", length 44 gets none.
        b64 += new string('=', (4 - b64.Length % 4) % 4);
        try
        {
            return Convert.FromBase64String(b64);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>A numeric claim that is absent or non-numeric reads as 0, so a
    /// missing "exp" makes the token expired rather than throwing.</summary>
    internal static long Num(JsonNode? n) => n is JsonValue v && v.TryGetValue<long>(out var x) ? x : 0;
}
