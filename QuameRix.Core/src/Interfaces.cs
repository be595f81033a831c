/*
 * Contracts the core code calls for licensing, media, OCR, PDF rendering, image codecs and
 * telemetry, with each implementation left to the host. SkiaSharp's SKBitmap is the image type
 * passed across them.
 */
using SkiaSharp;

namespace QuameRix.Core;

public interface ILicenseGate
{
    bool IsAllowed(string actionId);
}

public interface ILicenseStore
{
    string Get(string key);
    void Set(string key, string value);
}

public interface IMediaEngine
{
    IReadOnlyCollection<string> Outputs { get; }
    Task<TimeSpan> DurationAsync(string source, CancellationToken cancellationToken);
    /// <summary>
    /// trimStart and trimEnd are nullable, so either end of the source can be passed without a trim
    /// point. progress receives double values during the transcode.
    /// </summary>
    Task TranscodeAsync(string source, string target, MediaProfile profile, TimeSpan? trimStart, TimeSpan? trimEnd,
                        IProgress<double> progress, CancellationToken cancellationToken);
    Task<IReadOnlyList<SKBitmap>> FramesAsync(string source, TimeSpan start, TimeSpan duration, double fps, int maxEdge,
                                              CancellationToken cancellationToken);
}

public interface IOcrEngine
{
    IReadOnlyList<string> Languages { get; }
    Task<string> RecognizeAsync(SKBitmap image, string language, CancellationToken cancellationToken);
}

public interface IPdfRasterizer
{
    Task<int> PageCountAsync(string source, CancellationToken cancellationToken);
    Task<SKBitmap> RenderPageAsync(string source, int index, int maxEdge, CancellationToken cancellationToken);
}

public interface IPlatformImageCodec
{
    /// <summary>
    /// CanEncode takes the same format string that Encode takes. CanDecode takes a file extension,
    /// while Decode takes a full path.
    /// </summary>
    bool CanEncode(string format);
    bool CanDecode(string extension);
    void Encode(SKBitmap bitmap, string format, int quality, Stream output);
    SKBitmap Decode(string path);
}

public interface ITelemetryTransport
{
    Task<int?> PostAsync(Uri endpoint, string json, CancellationToken cancel = default);
}
