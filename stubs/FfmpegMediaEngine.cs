// Stands in for Windows Media Foundation (the Windows host's MediaFoundationEngine behind
// Platform.Media): hands on to Debian's ffmpeg and ffprobe.
using System.Globalization;
using QuameRix.Core;
using SkiaSharp;

namespace QuameRix.Stubs;

/// <summary>
/// The media engine over ffmpeg. Trim bounds are positions in the source; progress is read from
/// ffmpeg's -progress output against the length being written.
/// </summary>
public sealed class FfmpegMediaEngine : IMediaEngine
{
    public IReadOnlyCollection<string> Outputs { get; } =
        [.. MediaFormats.VideoOutputs, .. MediaFormats.AudioOutputs];

    public async Task<TimeSpan> DurationAsync(string source, CancellationToken cancellationToken)
    {
        var text = await Tool.RunAsync("ffprobe", ["-v", "error", "-show_entries", "format=duration",
            "-of", "default=noprint_wrappers=1:nokey=1", source], cancellationToken);
        return TimeSpan.FromSeconds(double.Parse(text.Trim(), CultureInfo.InvariantCulture));
    }

    public async Task TranscodeAsync(string source, string target, MediaProfile profile, TimeSpan? trimStart,
        TimeSpan? trimEnd, IProgress<double> progress, CancellationToken cancellationToken)
    {
        var from = trimStart ?? TimeSpan.Zero;
        var length = (trimEnd ?? await DurationAsync(source, cancellationToken)) - from;
        var args = new List<string> { "-v", "error", "-nostdin", "-y", "-progress", "pipe:1", "-nostats" };
        if (trimStart is { } start) args.AddRange(["-ss", Seconds(start)]);
        if (trimEnd is { } end) args.AddRange(["-to", Seconds(end)]);
        args.AddRange(["-i", source]);
        if (profile.AudioOnly) args.Add("-vn");
        else
        {
            args.AddRange(["-c:v", "libx264", "-pix_fmt", "yuv420p"]);
            // Only shrinks: a source lower than the cap keeps its height; the width stays even.
            if (profile.MaxHeight is { } height) args.AddRange(["-vf", $"scale=-2:'min(ih,{height})'"]);
            if (profile.VideoKbps is { } video) args.AddRange(["-b:v", video + "k"]);
        }
        args.AddRange(profile.Container switch
        {
            "mp3" => ["-c:a", "libmp3lame", "-b:a", profile.AudioKbps + "k"],
            "wav" => ["-c:a", "pcm_s16le"],
            "flac" => ["-c:a", "flac"],
            _ => ["-c:a", "aac", "-b:a", profile.AudioKbps + "k"],
        });
        args.Add(target);
        try
        {
            await Tool.RunAsync("ffmpeg", args, cancellationToken, line =>
            {
                if (line.StartsWith("out_time_us=") && long.TryParse(line[12..], out var us) && length > TimeSpan.Zero)
                    progress?.Report(Math.Clamp(us / 1e6 / length.TotalSeconds, 0, 1));
            });
        }
        catch (InvalidDataException e)
        {
            throw new InvalidDataException("media-failed", e);
        }
    }

    public async Task<IReadOnlyList<SKBitmap>> FramesAsync(string source, TimeSpan start, TimeSpan duration,
        double fps, int maxEdge, CancellationToken cancellationToken)
    {
        var folder = Directory.CreateTempSubdirectory("quamerix-frames-").FullName;
        try
        {
            await Tool.RunAsync("ffmpeg", ["-v", "error", "-nostdin", "-ss", Seconds(start), "-t", Seconds(duration),
                "-i", source, "-vf", string.Create(CultureInfo.InvariantCulture,
                    $"fps={fps},scale='min(iw,{maxEdge})':'min(ih,{maxEdge})':force_original_aspect_ratio=decrease"),
                Path.Combine(folder, "%05d.png")], cancellationToken);
            return Directory.GetFiles(folder, "*.png").Order(StringComparer.Ordinal)
                .Select(SKBitmap.Decode).ToArray();
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    private static string Seconds(TimeSpan t) => t.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture);
}
