namespace QuameRix.Core;

/// <summary>
/// The program's own links: <c>quamerix:?url=&lt;escaped http(s) url&gt;</c>, optionally followed by
/// <c>&amp;kind=&lt;dl.* action id&gt;</c> (for example <c>dl.mp3</c>). The values are escaped as
/// <see cref="Uri.EscapeDataString(string)" /> escapes them; other parameters are ignored.
/// </summary>
public static class ProtocolLink
{
    private const string Prefix = "quamerix:?";

    /// <summary>The url and kind of a program link; null for any other argument, another scheme, a
    /// missing or non-http(s) url, or a kind <see cref="DownloadActions.Kind" /> does not map.</summary>
    public static (string Url, DownloadKind? Kind)? Parse(string arg)
    {
        if (!arg.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return null;
        string? url = null, kind = null;
        foreach (var pair in arg[Prefix.Length..].Split('&'))
        {
            var parts = pair.Split('=', 2);
            var value = parts.Length == 2 ? Uri.UnescapeDataString(parts[1]) : "";
            if (parts[0] == "url") url = value;
            else if (parts[0] == "kind") kind = value;
        }
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return null;
        if (kind is null) return (url, null);
        try
        {
            return (url, DownloadActions.Kind(kind));
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
