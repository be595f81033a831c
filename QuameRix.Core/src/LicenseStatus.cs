using System;

namespace QuameRix.Core;

/// <summary>
/// The result of evaluating a token (pure function): Active unless there is no token,
/// the token is not for this device, the clock looks wound back, the token was minted
/// in the future, says not-active, or has expired.
/// </summary>
public sealed record LicenseStatus(LicenseState State, DateTimeOffset? Expires = null,
                                   bool RefreshDue = false, DateTimeOffset? RefreshAt = null)
{
    public bool IsPro => State == LicenseState.Active;
}

public static class LicenseEvaluator
{
    public static LicenseStatus Evaluate(string? token, byte[] publicKey, string deviceId,
                                         DateTimeOffset now, DateTimeOffset? lastSeen = null)
    {
        if (token == null) return new LicenseStatus(LicenseState.None);
        var t = LicenseToken.Parse(token, publicKey);
        // A token signed for another device is Invalid, not Inactive, even when its signature
        // holds.
        if (t == null || t.Did != deviceId) return new LicenseStatus(LicenseState.Invalid);

        // a clock wound back more than an hour before the last recorded check is invalid
        if (lastSeen is { } seen && now.AddHours(1) < seen)
            return new LicenseStatus(LicenseState.Invalid);
        // token minted more than an hour in our future
        if (t.Iat > now.ToUnixTimeSeconds() + 3600) return new LicenseStatus(LicenseState.Invalid);

        // Any status text other than exactly "active" counts as Inactive, including an empty or
        // missing claim.
        if (t.St != "active") return new LicenseStatus(LicenseState.Inactive);
        var expires = DateTimeOffset.FromUnixTimeSeconds(t.Exp);
        // Expiry is inclusive: at the exact second of exp the token is already Expired.
        if (now >= expires) return new LicenseStatus(LicenseState.Expired);

        // RefreshDue turns true at the rfa second. A missing rfa reads as 0, so a refresh is
        // always due.
        return new LicenseStatus(LicenseState.Active, expires,
            RefreshDue: now.ToUnixTimeSeconds() >= t.Rfa,
            RefreshAt: DateTimeOffset.FromUnixTimeSeconds(t.Rfa));
    }
}
