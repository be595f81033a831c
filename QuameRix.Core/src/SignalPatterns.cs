/*
 * Supplies two compile-time-generated, case-insensitive regexes: one recognizes tracking
 * query-parameter keys, the other recognizes bare host-like text as URL candidates.
 */
using System.Text.RegularExpressions;
namespace QuameRix.Core;
/// <summary>
/// Source-generated regex patterns shared by the detection code.
/// </summary>
public static partial class SignalPatterns
{
    /// <summary>
    /// Anchored at both ends, so only a whole key matches: "utm_source" matches, "xutm_source" does
    /// not.
    /// </summary>
    [GeneratedRegex(
        @"^(utm_\w+|fbclid|gclid|dclid|msclkid|igsh|igshid|si|feature|pp|is_from_webapp|sender_device|sender_web_id|_r|_t|share_\w+|ref|ref_src|ref_url|mibextid|rdid|s|t_?id|from|spm_id_from|vd_source|xmt|slof|__\w+)$",
        RegexOptions.IgnoreCase)]
    public static partial Regex TrackingParamKey();

    /// <summary>
    /// Needs a 2–24 letter suffix after a dot, then an optional 1–5 digit port and a
    /// whitespace-free path starting with "/", e.g. "example.com:8080/a".
    /// </summary>
    [GeneratedRegex(@"^[\w.-]+\.[a-z]{2,24}(?::\d{1,5})?(/\S*)?$", RegexOptions.IgnoreCase)]
    public static partial Regex UrlCandidate();
}
