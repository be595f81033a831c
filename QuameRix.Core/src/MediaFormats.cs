using System;
using System.Globalization;

namespace QuameRix.Core;

public sealed record MediaProfile(string Container, bool AudioOnly, int? MaxHeight = null, int? VideoKbps = null, int AudioKbps = 192);

/// <summary>What ffmpeg is allowed to be asked to produce, and how media duration is written.</summary>
public static class MediaFormats
{
    public static readonly string[] AudioInputs = [".mp3", ".m4a", ".aac", ".wav", ".flac", ".wma", ".ogg", ".opus"];
    public static readonly string[] VideoInputs = [".mp4", ".m4v", ".mov", ".mkv", ".webm", ".avi", ".wmv", ".3gp"];
    public static readonly string[] AudioOutputs = ["mp3", "m4a", "wav", "flac"];
    public static readonly string[] VideoOutputs = ["mp4"];

    /// <summary>
    /// Container and quality match exactly and case-sensitively; an unrecognized quality falls back
    /// to source height and bitrate.
    /// </summary>
    public static MediaProfile Profile(string container, string? quality = null) => container switch
    {
        "mp4" => quality switch
        {
            "480" => new MediaProfile("mp4", false, 480, 1200, 128),
            "720" => new MediaProfile("mp4", false, 720, 2500, 160),
            "1080" => new MediaProfile("mp4", false, 1080, 5000, 192),
            _ => new MediaProfile("mp4", false, null, null, 192)
        },
        "mp3" => new MediaProfile("mp3", true, AudioKbps: 320),
        "m4a" => new MediaProfile("m4a", true, AudioKbps: 256),
        "wav" => new MediaProfile("wav", true, AudioKbps: 1411),
        "flac" => new MediaProfile("flac", true, AudioKbps: 0),
        _ => throw new ArgumentException("Unsupported media container " + container)
    };

    public static TimeSpan? ParseTime(string? text)
    {
        // More than three colon parts is rejected, so the only forms accepted are s, m:s and
        // h:m:s.
        if (string.IsNullOrWhiteSpace(text) || text.Trim().Split(':') is { Length: > 3 })
            return null;

        double seconds = 0;
        foreach (var part in text.Trim().Split(':'))
        {
            // Each part may carry a fraction or exponent; fields are not range-checked, so "1:75"
            // gives 135 seconds.
            if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || v < 0)
                return null;
            // Horner-style accumulation: "1:02:03" gives (1×60+2)×60+3 = 3723 seconds.
            seconds = seconds * 60 + v;
        }
        // A value past TimeSpan's range, or NaN / infinity from the parse, is no time at all.
        return seconds < TimeSpan.MaxValue.TotalSeconds ? TimeSpan.FromSeconds(seconds) : null;
    }

    /// <summary>
    /// Hours are counted from TotalHours, so whole days stay in them: 25 hours prints as
    /// "25:00:00".
    /// </summary>
    public static string FormatTime(TimeSpan t) => t.TotalHours >= 1
        ? ((int)t.TotalHours).ToString(CultureInfo.InvariantCulture) + t.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture)
        : t.ToString(@"m\:ss", CultureInfo.InvariantCulture);
}
