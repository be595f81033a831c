using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace QuameRix.Core;

/// <summary>
/// The single answer to "can we trust this string". It comes from chat, a pasted block of
/// text, or a batch file, so nothing downstream—the browser, Process.Start, a filesystem
/// name—sees a byte of it without passing here first.
/// </summary>
public static partial class Links
{
    // No realistic URL exceeds this.
    public const int MaxLength = 2048;

    [GeneratedRegex(@"https?://[^\s<>""'\u200e\u200f]+", RegexOptions.IgnoreCase)]
    private static partial Regex HttpLink();

    [GeneratedRegex(@"^(?:[\p{L}\p{N}](?:[\p{L}\p{N}-]{0,61}[\p{L}\p{N}])?\.)+(?:\p{L}{2,24}|xn--[a-z0-9-]{2,59})\.?$", RegexOptions.IgnoreCase)]
    private static partial Regex Host();

    // Stripped because they only describe who shared the link: the page is reached the same
    // way with or without them, and `si` in particular is the token YouTube matches a share to.
    [GeneratedRegex(@"^(utm_\w+|fbclid|gclid|dclid|msclkid|igsh|igshid|si|feature|pp|is_from_webapp|sender_device|sender_web_id|_r|_t|share_\w+|ref|ref_src|ref_url|mibextid|rdid|s|t_?id|from|spm_id_from|vd_source|xmt|slof|__\w+)$", RegexOptions.IgnoreCase)]
    private static partial Regex Tracking();

    // A link pasted without its scheme, such as "youtu.be/abc".
    [GeneratedRegex(@"^[\w.-]+\.[a-z]{2,24}(?::\d{1,5})?(/\S*)?$", RegexOptions.IgnoreCase)]
    private static partial Regex Bare();

    // Kept, because it is the post id: v (YouTube), list (a playlist), index (an entry in it),
    // story_fbid/p (Facebook), or the media id some sites wrap the real URL in.
    private static readonly HashSet<string> Needed = new(StringComparer.OrdinalIgnoreCase)
        { "v", "list", "index", "id", "story_fbid", "fbid", "p", "video_id", "clip", "v_id", "vid",
          "post", "item", "mid" };

    // Site → canonical name. Boundary is a dot so "nottwitter.com" is not matched by "twitter.com".
    private static readonly Dictionary<string, string> Alias = new(StringComparer.OrdinalIgnoreCase)
    {
        ["youtu.be"] = "youtube", ["youtube.com"] = "youtube", ["youtube-nocookie.com"] = "youtube",
        ["x.com"] = "twitter", ["twitter.com"] = "twitter",
        ["fb.watch"] = "facebook", ["fb.com"] = "facebook", ["facebook.com"] = "facebook",
        ["instagram.com"] = "instagram", ["tiktok.com"] = "tiktok",
        ["reddit.com"] = "reddit", ["redd.it"] = "reddit",
        ["soundcloud.com"] = "soundcloud", ["pinterest.com"] = "pinterest", ["pin.it"] = "pinterest",
        ["vimeo.com"] = "vimeo", ["snapchat.com"] = "snapchat", ["twitch.tv"] = "twitch",
        ["tumblr.com"] = "tumblr", ["dailymotion.com"] = "dailymotion", ["dai.ly"] = "dailymotion",
        ["bsky.app"] = "bsky", ["streamable.com"] = "streamable", ["loom.com"] = "loom",
        ["bilibili.com"] = "bilibili", ["b23.tv"] = "bilibili", ["vk.com"] = "vk",
        ["ok.ru"] = "ok", ["rutube.ru"] = "rutube", ["linkedin.com"] = "linkedin", ["t.me"] = "telegram"
    };

    /// <summary>The first usable link in free text, normalized.</summary>
    public static string? Extract(string? text)
    {
        // Null, empty and whitespace-only input all yield null rather than throwing.
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var s = text.Trim();
        // Only the first http(s) match is used; later links in the same text are ignored.
        var m = HttpLink().Match(s);
        // Trailing punctuation is trimmed because a link at the end of a sentence would otherwise
        // swallow the full stop or closing bracket.
        var raw = m.Success
            ? m.Value.TrimEnd('.', ',', ')', ']', '}', '!', '?', ';', ':', '،')
            : !s.Contains(' ') && !s.Contains('\n') && SignalPatterns.UrlCandidate().IsMatch(s) ? "https://" + s : null;

        var clean = Clean(raw);
        return clean is null ? null : Tidy(clean);
    }

    /// <summary>Validate one URI. Returns the canonical form, or null if it must not be used.</summary>
    public static string? Clean(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw) || raw.Length > MaxLength)
            return null;
        if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var uri))
            return null;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return null;
        if (!string.IsNullOrEmpty(uri.UserInfo) || !Host().IsMatch(uri.Host))
            return null;

        // AbsoluteUri is the decisive step: it percent-encodes controls, quotes and spaces,
        // so the string handed to a browser or a shell can only ever be this URI.
        return uri.AbsoluteUri;
    }

    /// <summary>
    /// Drop what only identifies the person who shared the link, keep what identifies the
    /// page. Total: a URI that cannot be parsed back comes out unchanged, because a link
    /// that works is worth more than a link that is short.
    /// </summary>
    public static string Tidy(string link)
    {
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri))
            return link;

        // A parameter whose value is over 256 characters is dropped along with the tracking keys.
        var kept = Query(uri.Query).Where(p => !SignalPatterns.TrackingParamKey().IsMatch(p.Key) && p.Value.Length <= 256).ToList();
        // A fragment over 200 characters is discarded entirely rather than cut short.
        var fragment = uri.Fragment.Length <= 200 ? uri.Fragment : "";

        var result = Rebuild(kept, fragment, uri);
        // If the rebuilt link is still over 1000 characters, only the Needed keys survive, so a
        // bloated link keeps its post id and loses the rest.
        return result.Length <= 1000 ? result : Rebuild(kept.Where(p => Needed.Contains(p.Key)), fragment, uri);
    }

    private static IEnumerable<KeyValuePair<string, string>> Query(string query)
    {
        // Empty segments from "&&" or a trailing "&" are skipped instead of becoming empty keys.
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            // "+" becomes a space before unescaping, so "a+b" and "a%20b" give the same key.
            var key = Uri.UnescapeDataString((eq < 0 ? part : part[..eq]).Replace('+', ' '));
            var val = eq < 0 ? "" : Uri.UnescapeDataString(part[(eq + 1)..].Replace('+', ' '));
            yield return new KeyValuePair<string, string>(key, val);
        }
    }

    private static string Rebuild(IEnumerable<KeyValuePair<string, string>> items, string fragment, Uri uri)
    {
        static string Enc(string s) => Uri.EscapeDataString(s);
        // A key with no value is written without "=", so "?flag" stays "?flag" instead of becoming
        // "?flag=".
        var query = string.Join("&", items.Select(p => p.Value.Length == 0 && !p.Key.Contains('=') ? Enc(p.Key) : Enc(p.Key) + "=" + Enc(p.Value)));

        // UriBuilder adds its own "?" and "#", so the fragment's leading "#" is stripped first to
        // avoid "##".
        var b = new UriBuilder(uri) { Query = query, Fragment = fragment.TrimStart('#') };
        // A port the default scheme already implies is dropped.
        if (b.Uri.IsDefaultPort)
            b.Port = -1;

        return b.Uri.AbsoluteUri;
    }

    /// <summary>
    /// Which service a link is for, by its host, with subdomains folded away. Used to default
    /// a batch's type column from its links: twenty TikToks pasted one per line should not each
    /// need a manual pick. Empty when the host is one nobody aliased, which is what keeps those
    /// lines on "auto" rather than on a wrong type.
    /// </summary>
    public static string Service(string? link)
    {
        if (link is null || !Uri.TryCreate(link, UriKind.Absolute, out var uri))
            return "";

        // A trailing root dot is removed, so "youtube.com." resolves like "youtube.com".
        var labels = uri.Host.ToLowerInvariant().TrimEnd('.').Split('.');
        // Bounded walk-down: the registrable name is within three labels for everything we
        // alias, and a fixed bound is what keeps a long hostname from being O(labels²).
        for (var drop = Math.Min(3, labels.Length); drop >= 2; drop--)
        {
            // Longer suffixes are tried first, for example "m.youtube.com" tries "m.youtube.com"
            // and then "youtube.com".
            if (Alias.TryGetValue(string.Join('.', labels[^drop..]), out var service))
                return service;
        }
        // A single-label host never enters the loop and so also comes back empty.
        return "";
    }

    /// <summary>
    /// A file name that stays inside its directory. Site suggestions are attacker-supplied:
    /// "../../../startup/x.exe" is the entire exploit.
    /// </summary>
    public static string SafeFileName(string? suggested, string fallback = "download")
    {
        // Backslashes are turned into slashes so Windows-style paths are split on any platform,
        // not only where "\\" is a separator.
        var name = Path.GetFileName((suggested ?? "").Replace('\\', '/').Split('/').Last()).Trim();
        var invalid = Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '|', '?', '*']).ToHashSet();
        // Trailing spaces and dots are trimmed because Windows silently drops them, which would
        // change the stored name.
        name = new string(name.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim(' ', '.');

        var bare = Path.GetFileNameWithoutExtension(name);
        // Reserved device names are checked on the stem, so "nul.txt" is caught as well as "nul".
        if (string.IsNullOrWhiteSpace(bare) || Regex.IsMatch(bare, @"^(con|prn|aux|nul|com\d|lpt\d)$", RegexOptions.IgnoreCase))
            name = fallback + Path.GetExtension(name);

        // NTFS stops at 255 units and Win32 at 260 for the whole path, so the stem gives way
        // and the extension — which tells a person what the file is — keeps priority, unless the
        // "extension" is itself most of a long title (an early dot, as in "Ep. 5 ...").
        var extension = Path.GetExtension(name);
        if (extension.Length >= 150) extension = "";
        return name.Length > 150 ? name[..(150 - extension.Length)] + extension : name;
    }
}
