// Stands in for the Windows host's WIC image codec (WicImageCodec, over
// Windows.Graphics.Imaging): hands HEIC and AVIF on to Debian's heif-enc and heif-convert from
// libheif-examples.
using System.Globalization;
using QuameRix.Core;
using SkiaSharp;

namespace QuameRix.Stubs;

/// <summary>
/// Images cross to and from the programs as PNG files in a temporary folder: heif-enc picks
/// HEIC or AVIF (its AV1 encoder) from the output's extension.
/// </summary>
public sealed class HeifImageCodec : IPlatformImageCodec
{
    public bool CanEncode(string format) => format is "heic" or "avif";

    public bool CanDecode(string extension) => extension.TrimStart('.').ToLowerInvariant() is "heic" or "heif" or "avif";

    public void Encode(SKBitmap bitmap, string format, int quality, Stream output) => InFolder(folder =>
    {
        var png = Path.Combine(folder, "in.png");
        var encoded = Path.Combine(folder, "out." + format);
        using (var stream = File.Create(png)) bitmap.Encode(stream, SKEncodedImageFormat.Png, 100);
        Run("heif-enc", ["-q", quality.ToString(CultureInfo.InvariantCulture), "-o", encoded, png]);
        using var result = File.OpenRead(encoded);
        result.CopyTo(output);
        return 0;
    });

    public SKBitmap Decode(string path) => InFolder(folder =>
    {
        var png = Path.Combine(folder, "out.png");
        Run("heif-convert", [path, png]);
        return SKBitmap.Decode(png) ?? throw new InvalidDataException("Unsupported image");
    });

    private static void Run(string program, string[] arguments) =>
        Tool.RunAsync(program, arguments, CancellationToken.None).GetAwaiter().GetResult();

    private static T InFolder<T>(Func<string, T> work)
    {
        var folder = Directory.CreateTempSubdirectory("quamerix-heif-").FullName;
        try { return work(folder); }
        finally { Directory.Delete(folder, true); }
    }
}
