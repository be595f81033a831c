/*
 * Uses the in-box Windows media APIs to read a file's duration, transcode it to one of five
 * containers with optional scaling, bitrate and trimming, and grab scaled still frames as
 * SkiaSharp bitmaps. Every method first turns the path into a StorageFile. TranscodeAsync calls
 * DurationAsync when an end trim is given. On failure, both transcoding and frame grabbing clean
 * up what they produced: the output file is deleted, or the collected bitmaps are disposed.
 */
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Media.Editing;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using QuameRix.Core;
using SkiaSharp;

namespace QuameRix.Win;

/// <summary>The in-box Windows media stack (compositor + encoder + frame server).</summary>
internal sealed class MediaFoundationEngine : IMediaEngine
{
    /// <summary>
    /// These are the containers TranscodeAsync's switch accepts; any other container throws there.
    /// </summary>
    public IReadOnlyCollection<string> Outputs { get; } = new[] { "mp4", "m4a", "mp3", "wav", "flac" }.AsReadOnly();

    public async Task<TimeSpan> DurationAsync(string source, CancellationToken cancellationToken)
    {
        StorageFile file = await StorageFile.GetFileFromPathAsync(source);
        MediaClip clip = await MediaClip.CreateFromFileAsync(file);
        // OriginalDuration is the clip's full length, without any trimming applied.
        return clip.OriginalDuration;
    }

    public async Task TranscodeAsync(string source, string target, MediaProfile profile,
        TimeSpan? trimStart, TimeSpan? trimEnd, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        StorageFile input = await StorageFile.GetFileFromPathAsync(source);
        StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(target)!);
        // The target is created before the profile is chosen, replacing any existing file. The
        // catch below deletes it if any later step throws, including an unknown container.
        StorageFile output = await folder.CreateFileAsync(Path.GetFileName(target), CreationCollisionOption.ReplaceExisting);
        try
        {
            MediaEncodingProfile encodingProfile = profile.Container switch
            {
                "mp4" => MediaEncodingProfile.CreateMp4(VideoEncodingQuality.Auto),
                "m4a" => MediaEncodingProfile.CreateM4a(AudioEncodingQuality.High),
                "mp3" => MediaEncodingProfile.CreateMp3(AudioEncodingQuality.High),
                "wav" => MediaEncodingProfile.CreateWav(AudioEncodingQuality.High),
                "flac" => MediaEncodingProfile.CreateFlac(AudioEncodingQuality.High),
                _ => throw new ActionException("media-format-unavailable"),
            };
            // The bitrate is applied only to the lossy containers, converting kbps to bits per
            // second, so 192 becomes 192000.
            if (profile.AudioKbps > 0 && encodingProfile.Audio != null && profile.Container is "mp3" or "m4a" or "mp4")
                encodingProfile.Audio.Bitrate = (uint)(profile.AudioKbps * 1000);
            if (profile.Container == "mp4" && encodingProfile.Video != null)
            {
                VideoProperties video = await input.Properties.GetVideoPropertiesAsync();
                uint width = video.Width, height = video.Height;
                if (width > 0 && height > 0)
                {
                    // The video is scaled down only, keeping its aspect ratio. For example,
                    // 1920x1080 with a maximum of 720 gives round(1920*720/1080) = 1280 by 720.
                    if (profile.MaxHeight is { } maxHeight && height > maxHeight)
                    {
                        width = (uint)Math.Round(width * (double)maxHeight / height);
                        height = (uint)maxHeight;
                    }
                    // Clearing the lowest bit keeps both dimensions even, so 853 becomes 852.
                    encodingProfile.Video.Width = width & ~1u;
                    encodingProfile.Video.Height = height & ~1u;
                }
                // An explicit kbps wins. Otherwise the source bitrate is used, capped at
                // 20,000,000 bps. If neither is known, the Auto profile's own bitrate stays.
                if (profile.VideoKbps is { } videoKbps)
                    encodingProfile.Video.Bitrate = (uint)(videoKbps * 1000);
                else if (video.Bitrate > 0)
                    encodingProfile.Video.Bitrate = Math.Min(video.Bitrate, 20_000_000u);
            }

            var transcoder = new MediaTranscoder { HardwareAccelerationEnabled = true };
            if (trimStart is { } start && start > TimeSpan.Zero) transcoder.TrimStartTime = start;
            if (trimEnd is { } end)
            {
                TimeSpan total = await DurationAsync(source, cancellationToken);
                // trimEnd is a stop position, while TrimStopTime is the length cut from the end of
                // the clip. With a 60 s clip and trimEnd of 50 s, 10 s are cut. If trimEnd is not
                // shorter than the clip, nothing is cut.
                if (total > end) transcoder.TrimStopTime = total - end;
            }
            // Preparation reports whether this input, output and profile can be transcoded before
            // any encoding runs.
            PrepareTranscodeResult preparation = await transcoder.PrepareFileTranscodeAsync(input, output, encodingProfile);
            if (!preparation.CanTranscode)
            {
                Log.Write("Transcode refused: " + preparation.FailureReason);
                throw new InvalidDataException("media-failed");
            }
            IAsyncActionWithProgress<double> operation = preparation.TranscodeAsync();
            // The transcoder reports 0 to 100, which is scaled to 0 to 1, so 45 becomes 0.45.
            operation.Progress = (_, percent) => progress?.Report(percent / 100.0);
            // Cancellation is forwarded to the running operation, and the registration is removed
            // when the method leaves.
            using var registration = cancellationToken.Register(() => operation.Cancel());
            await operation;
        }
        catch (Exception)
        {
            // Errors while deleting are swallowed, so the original exception is the one rethrown.
            try { await output.DeleteAsync(); } catch { }
            throw;
        }
    }

    public async Task<IReadOnlyList<SKBitmap>> FramesAsync(string source, TimeSpan start, TimeSpan duration,
        double fps, int maxEdge, CancellationToken cancellationToken)
    {
        StorageFile file = await StorageFile.GetFileFromPathAsync(source);
        VideoProperties video = await file.Properties.GetVideoPropertiesAsync();
        MediaClip clip = await MediaClip.CreateFromFileAsync(file);
        var composition = new MediaComposition();
        composition.Clips.Add(clip);
        // The scale fits the longer edge to maxEdge and never enlarges. For example, 3840x2160
        // with maxEdge 960 gives 0.25, so frames are 960x540. Math.Max(1u, …) avoids dividing by
        // zero when the size reads as 0.
        double scale = Math.Min(1.0, maxEdge / (double)Math.Max(1u, Math.Max(video.Width, video.Height)));
        int width = (int)Math.Max(2, video.Width * scale), height = (int)Math.Max(2, video.Height * scale);
        // The end is clamped to the clip's length.
        TimeSpan end = start + duration > clip.OriginalDuration ? clip.OriginalDuration : start + duration;
        var times = new List<TimeSpan>();
        // Sample times run from start in steps of 1/fps and exclude the end. Start 0, duration 2 s
        // and fps 2 give 0, 0.5, 1 and 1.5 s.
        for (TimeSpan time = start; time < end; time += TimeSpan.FromSeconds(1.0 / fps))
            times.Add(time);
        var frames = new List<SKBitmap>();
        try
        {
            foreach (TimeSpan time in times)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ImageStream thumb = await composition.GetThumbnailAsync(time, width, height, VideoFramePrecision.NearestFrame);
                using (thumb)
                {
                    // A frame that fails to decode is skipped, so the list can be shorter than the
                    // number of sample times.
                    SKBitmap? bitmap = SKBitmap.Decode(await WicImageCodec.ReadAllAsync(thumb));
                    if (bitmap != null) frames.Add(bitmap);
                }
            }
            return frames;
        }
        catch
        {
            // On failure or cancellation, the bitmaps collected so far are disposed. On success
            // the caller owns them.
            foreach (SKBitmap frame in frames) frame.Dispose();
            throw;
        }
    }
}
