/*
 * Runs media actions end to end through FileProcessor, using the ffmpeg engine on real clips that
 * ffmpeg writes into a temporary folder shared by the class fixture. Outputs are checked with
 * ffprobe (codec, height, bit rate, duration) and, for GIFs, with SkiaSharp. The test constructor
 * puts the engine into the static Platform.Media and Dispose clears it, and the collection has
 * parallel runs turned off so no other test sees that static change mid-run. ffmpeg and ffprobe
 * must be on the path for any of these tests to run.
 */
using System.Diagnostics;
using QuameRix.Stubs;
using SkiaSharp;

namespace QuameRix.Tests;

/// <summary>Platform.Media and Platform.ImageCodec are statics, so the tests that set them run alone, after the others.</summary>
[CollectionDefinition("media", DisableParallelization = true)]
public sealed class MediaCollection;

/// <summary>A 2 s 960×540 clip with sound and a 2 s tone, made by ffmpeg.</summary>
public sealed class Clips : IDisposable
{
    /// <summary>
    /// One folder holds both the source clips and every output. It is deleted with its contents
    /// when the fixture is disposed.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory("quamerix-media-").FullName;

    public Clips()
    {
        // A 10 fps test pattern for 2 s, so 20 frames at 960×540. It is encoded as H.264 in
        // yuv420p with an AAC copy of a 440 Hz tone; -shortest cuts it to the shorter input.
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=duration=2:size=960x540:rate=10", "-f", "lavfi",
            "-i", "sine=frequency=440:duration=2", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", Path("clip.mov"));
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "sine=frequency=440:duration=2", Path("tone.wav"));
    }

    /// <summary>
    /// System.IO.Path is spelled out because this member's name hides it.
    /// </summary>
    public string Path(string name) => System.IO.Path.Combine(Folder, name);

    /// <summary>Codec, height and bit rate of each stream, then the duration, as ffprobe prints them.</summary>
    public static string Probe(string file) => Run("ffprobe", "-v", "error", "-show_entries",
        "stream=codec_name,height,bit_rate:format=duration", "-of", "csv=p=0", file);

    /// <summary>
    /// Arguments are passed as a list, so no shell quoting is involved. Standard output is read to
    /// the end before waiting, so a full pipe cannot stall the child. Any nonzero exit code fails
    /// the test.
    /// </summary>
    public static string Run(string program, params string[] args)
    {
        using var process = Process.Start(new ProcessStartInfo(program, args) { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    public void Dispose() => Directory.Delete(Folder, true);
}

[Collection("media")]
public sealed class MediaJobTests : IClassFixture<Clips>, IDisposable
{
    private readonly Clips clips;

    public MediaJobTests(Clips clips)
    {
        this.clips = clips;
        // xUnit makes a new instance for each test, so every test starts with a fresh engine.
        Platform.Media = new FfmpegMediaEngine();
    }

    public void Dispose() => Platform.Media = null;

    /// <summary>
    /// Each option is "key=value" split at '='. "end=" yields an empty value, and a repeated key
    /// makes ToDictionary throw.
    /// </summary>
    private Task<ActionResult> Run(string id, string input, params string[] options) =>
        new FileProcessor().RunAsync(id, [clips.Path(input)], new OutputNaming(),
            options.ToDictionary(o => o.Split('=')[0], o => o.Split('=')[1]));

    /// <summary>
    /// The stream column holds a prefix of codec,height,bit rate. For example, quality=480 gives
    /// height 480, no quality keeps the source's 540, and MP3 without a bitrate option gives
    /// 320000.
    /// </summary>
    [Theory]
    [InlineData("video-compress", "clip.mov", "quality=480", "clip (compressed).mp4", "h264,480,", "aac,")]
    [InlineData("quick-compress-video", "clip.mov", null, "clip (compressed).mp4", "h264,540,", "aac,")]
    [InlineData("audio-compress", "tone.wav", "bitrate=96", "tone (compressed).mp3", "mp3,96000", null)]
    [InlineData("convert.mp4", "clip.mov", null, "clip (converted).mp4", "h264,540,", "aac,")]
    [InlineData("convert.mp3", "tone.wav", null, "tone (converted).mp3", "mp3,320000", null)]
    [InlineData("extract-audio", "clip.mov", null, "clip (audio).m4a", "aac,", null)]
    [InlineData("extract-audio", "clip.mov", "format=mp3", "clip (audio).mp3", "mp3,320000", null)]
    public async Task MediaJobWritesThePlayableFile(string id, string input, string? option, string name,
        string stream, string? second)
    {
        var result = await Run(id, input, option is null ? [] : [option]);

        var output = Assert.Single(result.Outputs);
        Assert.StartsWith(System.IO.Path.GetFileNameWithoutExtension(name), System.IO.Path.GetFileName(output));
        Assert.EndsWith(System.IO.Path.GetExtension(name), output);
        // ffprobe prints one line per stream, then the duration.
        var lines = Clips.Probe(output).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Streams, then the duration: the whole 2 s, with exactly the streams the job keeps.
        Assert.Equal(second is null ? 2 : 3, lines.Length);
        Assert.StartsWith(stream, lines[0]);
        if (second is not null) Assert.StartsWith(second, lines[1]);
        // The duration is parsed with the invariant culture, so a decimal point reads the same on
        // any machine.
        Assert.InRange(double.Parse(lines[^1], System.Globalization.CultureInfo.InvariantCulture), 1.9, 2.2);
    }

    [Fact]
    public async Task TrimKeepsTheRangeAndRefusesAStartPastTheEnd()
    {
        // Keeping 0.5 to 1.5 s should leave about one second.
        var video = Assert.Single((await Run("trim", "clip.mov", "start=0.5", "end=1.5")).Outputs);
        var audio = Assert.Single((await Run("trim", "tone.wav", "start=1", "end=")).Outputs);
        // An end past any time span runs to the end as well.
        Assert.Single((await Run("trim", "tone.wav", "start=1", "end=1e999")).Outputs);

        Assert.EndsWith("(trimmed).mp4", video);
        // Probe output ends in a newline, so after Split the last element is empty and the
        // duration is second from the end.
        Assert.InRange(double.Parse(Clips.Probe(video).Split('\n')[^2], System.Globalization.CultureInfo.InvariantCulture), 0.9, 1.2);
        // Audio keeps its own format; an empty end runs to the end of the clip.
        Assert.EndsWith("(trimmed).wav", audio);
        Assert.InRange(double.Parse(Clips.Probe(audio).Split('\n')[^2], System.Globalization.CultureInfo.InvariantCulture), 0.9, 1.1);
        // Counting the files before and after shows that a refused trim leaves nothing behind.
        var before = Directory.GetFiles(clips.Folder).Length;
        // A start of 5 s is past the 2 s clip, so the range is refused. An end of "1:00" shows the
        // minutes:seconds form is accepted as input.
        var refused = await Assert.ThrowsAsync<ActionException>(() => Run("trim", "clip.mov", "start=5", "end=1:00"));
        Assert.Equal("media-trim-range", refused.Key);
        Assert.Equal(before, Directory.GetFiles(clips.Folder).Length);
    }

    [Fact]
    public async Task VideoGifAnimatesTheClipAtItsSize()
    {
        // size=480 scales the 960×540 source to 480×270, keeping its aspect ratio. Two seconds at
        // 10 fps is about 20 frames, hence the 18 to 21 range.
        var gif = Assert.Single((await Run("video-gif", "clip.mov", "start=0:00", "duration=2", "size=480")).Outputs);

        using var codec = SKCodec.Create(gif);
        Assert.Equal((480, 270), (codec.Info.Width, codec.Info.Height));
        Assert.InRange(codec.FrameCount, 18, 21);
        // A start past the end is refused with the same key as trim.
        var refused = await Assert.ThrowsAsync<ActionException>(() => Run("video-gif", "clip.mov", "start=9"));
        Assert.Equal("media-trim-range", refused.Key);
    }

    [Fact]
    public async Task MediaJobWithoutAnEngineIsUnavailable()
    {
        // Clearing the engine after the constructor set it shows that the action checks for an
        // engine at run time.
        Platform.Media = null;

        var refused = await Assert.ThrowsAsync<ActionException>(() => Run("video-compress", "clip.mov"));
        Assert.Equal("media-unavailable", refused.Key);
    }
}
