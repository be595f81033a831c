using System;
using System.Collections.Generic;

namespace QuameRix.Core;

/// <summary>
/// Every licensing constant in one place: the signing key the app verifies tokens
/// with, the server it talks to, the check cadence, and the free taste.
/// </summary>
public static class LicenseConfig
{
    /// <summary>Ed25519 (RFC 8032) verify key, raw 32 bytes, base64.</summary>
    public const string PublicKeyBase64 = "gPeC3xr5HUNxpbdMONMcCAYmbDeNxB70tcc0nwrZjkA=";

    /// <summary>The licensing service the app talks to.</summary>
    public static readonly Uri Api = new("https://api.product.example/v1/license/");

    /// <summary>Service root.</summary>
    public static readonly Uri Root = new("https://api.product.example/");

    /// <summary>How often the licence is checked.</summary>
    public static readonly TimeSpan CheckEvery = TimeSpan.FromHours(6);

    /// <summary>Where "Go Pro" sends people.</summary>
    public static readonly Uri Pricing = new("https://product.example/pricing/");

    /// <summary>The free taste's daily budget.</summary>
    public const int FreeActionsPerDay = 3;

    /// <summary>The actions the free taste covers.</summary>
    public static readonly HashSet<string> Free = ["share", "nearby", "copy-path", "more"];

    /// <summary>Support address shown with licence failures.</summary>
    public const string SupportEmail = "support@product.example";
}
