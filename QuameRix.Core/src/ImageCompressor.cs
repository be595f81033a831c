/*
 * Shrinks an image file by a path chosen from its detected format and a strength level. Compress
 * reads the original bytes once and dispatches on format. Lossless JPEG and WebP rewrite the
 * original bytes through metadata strippers, lossy paths decode with Imaging.Load and re-encode,
 * and non-lossless PNG goes through IndexedPng. EncodeBytes flattens transparency onto white
 * before any JPEG encode.
 */
using SkiaSharp;

namespace QuameRix.Core;

public static class ImageCompressor
{
    /// <summary>
    /// Matching is exact and case-sensitive, so "Strong", null or any other value yields Balanced.
    /// </summary>
    public static CompressionStrength Level(string value) => value switch
    {
        "strong" => CompressionStrength.Strong,
        "lossless" => CompressionStrength.Lossless,
        _ => CompressionStrength.Balanced,
    };

    /// <summary>
    /// Bytes of the compressed image. Lossless strips metadata from
    /// JPEG and WebP; PNG keeps the smaller of stripped and
    /// max-compressed, otherwise goes indexed. JPEG and WebP otherwise
    /// re-encode in their own format. Other formats return the source
    /// bytes.
    /// </summary>
    public static byte[] Compress(string source, CompressionStrength level)
    {
        var original = File.ReadAllBytes(source);
        switch (FormatMatrix.ImageFormat(source))
        {
            case "jpg" when level == CompressionStrength.Lossless:
                return Metadata.StripJpeg(original, true, true);
            case "jpg":
            {
                using var bitmap = Imaging.Load(source);
                // JPEG quality is 55 for Strong and 72 for Balanced.
                return EncodeBytes(bitmap, SKEncodedImageFormat.Jpeg, level == CompressionStrength.Strong ? 55 : 72);
            }
            case "webp" when level == CompressionStrength.Lossless:
                return Metadata.StripWebp(original);
            case "webp":
            {
                using var bitmap = Imaging.Load(source);
                // WebP quality is 60 for Strong and 75 for Balanced.
                return EncodeBytes(bitmap, SKEncodedImageFormat.Webp, level == CompressionStrength.Strong ? 60 : 75);
            }
            case "png":
            {
                using var bitmap = Imaging.Load(source);
                if (level == CompressionStrength.Lossless)
                {
                    var stripped = Metadata.StripPng(original);
                    var max = PngMax(bitmap);
                    // A tie keeps the stripped original bytes.
                    return max.Length < stripped.Length ? max : stripped;
                }
                // The palette is capped at 128 entries for Strong and 256 for Balanced.
                return IndexedPng.Write(bitmap, level == CompressionStrength.Strong ? 128 : 256);
            }
            default:
                return original;
        }
    }

    private static byte[] EncodeBytes(SKBitmap bitmap, SKEncodedImageFormat format, int quality)
    {
        // JPEG has no alpha channel, so a transparent bitmap is composited onto white and this
        // method re-enters with the flattened copy.
        if (format == SKEncodedImageFormat.Jpeg && Imaging.HasTransparency(bitmap))
        {
            using var flat = Imaging.Flatten(bitmap, SKColors.White);
            return EncodeBytes(flat, format, quality);
        }
        using var data = bitmap.Encode(format, quality) ?? throw new InvalidDataException("Encoding failed");
        return data.ToArray();
    }

    private static byte[] PngMax(SKBitmap bitmap)
    {
        using var pixmap = bitmap.PeekPixels();
        // Tries all PNG row filters with zlib level 9.
        using var data = pixmap.Encode(new SKPngEncoderOptions(SKPngEncoderFilterFlags.AllFilters, 9))
            ?? throw new InvalidDataException("Encoding failed");
        return data.ToArray();
    }
}
