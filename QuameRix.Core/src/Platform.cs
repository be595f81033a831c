namespace QuameRix.Core;

/// <summary>
/// The services the host hands in at start-up: an image codec for the formats SkiaSharp cannot
/// handle, and a media engine. Null means the host offers none.
/// </summary>
public static class Platform
{
    public static IPlatformImageCodec? ImageCodec { get; set; }

    public static IMediaEngine? Media { get; set; }
}
