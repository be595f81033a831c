using System;
using System.Globalization;
using System.Text.Json.Nodes;

namespace QuameRix.Core;

/// <summary>
/// Turns a download kind and a link into the JSON bodies the download API expects,
/// reproduced as data. No network here; the client owns the transport.
/// </summary>
public static class DownloadRequests
{
    /// <summary>
    /// The highest video height requested for YouTube links.
    /// </summary>
    public const int YoutubeMaxHeight = 1440;

    /// <summary>
    /// For YouTube, max, a non-number or a height above 1440 all become 1440; 720 stays 720. Other
    /// services pass any value through.
    /// </summary>
    public static string CapQuality(string service, string quality) =>
        service == "youtube" && (quality == "max" || !int.TryParse(quality,
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var height) || height > YoutubeMaxHeight)
            ? YoutubeMaxHeight.ToString(CultureInfo.InvariantCulture)
            : quality;
    public static JsonObject Build(string link, string mode, string quality,
        string audio, bool compatible, string language)
    {
        mode = mode is "auto" or "audio" or "mute" ? mode : "auto";
        // An unknown quality becomes max before capping, so for YouTube it ends as 1440; other
        // services keep max.
        quality = CapQuality(Links.Service(link), Array.Exists(Qualities, q => q == quality) ? quality : "max");
        var body = new JsonObject
        {
            ["url"] = link.Trim(),
            ["downloadMode"] = mode,
            ["videoQuality"] = quality,
            ["filenameStyle"] = "pretty",
            ["audioFormat"] = audio == "best" ? "best" : audio == "wav" ? "wav" : "mp3",
            ["audioBitrate"] = audio is "mp3-320" or "mp3-192" or "mp3-128" ? audio[4..] : "320",
            ["youtubeBetterAudio"] = true,
        };
        // Precedence is compatible || (not max && height <= 1080). Build has capped YouTube to a
        // number, so int.Parse only meets max for other services, where the && stops before
        // parsing. 1440 without compatible gives vp9, 4320 gives av1.
        body["youtubeVideoCodec"] = compatible || quality != "max"
                && int.Parse(quality, CultureInfo.InvariantCulture) <= 1080
            ? "h264"
            : quality == "4320" ? "av1" : "vp9";
        // Only compatible requests name a container; Fallback reads this key to choose its step.
        if (compatible) body["youtubeVideoContainer"] = "mp4";
        body["track"] = new JsonObject { ["source"] = "win-app", ["lang"] = language };
        return body;
    }

    /// <summary>
    /// The path is empty for media downloads and subtitles or info otherwise; these two bodies skip
    /// trimming and quality fields.
    /// </summary>
    public static (string Path, JsonObject Body) For(DownloadKind kind, string link, string language) =>
        kind switch
        {
            DownloadKind.Video => ("", Build(link, "auto", "1440", "mp3-320", compatible: true, language)),
            DownloadKind.VideoMax => ("", Build(link, "auto", "max", "mp3-320", compatible: false, language)),
            DownloadKind.Mp3 => ("", Build(link, "audio", "max", "mp3-320", compatible: false, language)),
            DownloadKind.AudioOriginal => ("", Build(link, "audio", "max", "best", compatible: false, language)),
            DownloadKind.Subtitles => ("subtitles", new JsonObject
            {
                ["url"] = link,
                ["track"] = new JsonObject { ["source"] = "win-app", ["lang"] = language },
            }),
            DownloadKind.Thumbnail => ("info", new JsonObject
            {
                ["url"] = link,
                ["track"] = new JsonObject { ["source"] = "win-app", ["lang"] = language },
            }),
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };

    /// <summary>
    /// The body to retry with when YouTube has no format matching the requested codec, or
    /// <c>null</c> when there is nothing else to ask: a VP9 or AV1 request falls back to
    /// H.264 (except AV1 in an MP4 container), and an H.264 request for an MP4 container
    /// falls back to AV1.
    /// </summary>
    public static JsonObject? Fallback(JsonObject body, string code)
    {
        if (code != "dl.youtube.no_matching_format"
            && code != "error.api.youtube.no_matching_format") return null;
        // A body without a codec, such as subtitles or info, has nothing to retry.
        if ((string?)body["youtubeVideoCodec"] is not { } codec) return null;
        var mp4 = (string?)body["youtubeVideoContainer"] == "mp4";
        // Changes go to a deep copy, so the caller's body stays as sent.
        var ladder = (JsonObject)body.DeepClone();
        if (codec != "h264")
        {
            // For mp4 the steps are h264 to av1 and vp9 to h264; av1 in mp4 has no next step, so
            // retries end.
            if (codec == "av1" && mp4) return null;
            ladder["youtubeVideoCodec"] = "h264";
        }
        else if (mp4) ladder["youtubeVideoCodec"] = "av1";
        else return null;
        return ladder;
    }

    /// <summary>
    /// Build accepts only these quality strings; anything else is treated as max.
    /// </summary>
    private static readonly string[] Qualities =
        ["max", "4320", "2160", "1440", "1080", "720", "480", "360"];
}
