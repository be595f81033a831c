/*
 * Turns dragged-in data into a wheel payload, and encodes and decodes images through the Windows
 * imaging codecs. Read tries a file drop first and, only when none is present, looks for a link in
 * URL and text formats in a fixed order. WicImageCodec records the available encoders and decoder
 * extensions once, in its constructor. CanEncode and CanDecode answer from that record, and Encode
 * looks up the encoder id for the format in the same record. Encode and Decode block the caller on
 * the asynchronous WinRT calls.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using QuameRix.Core;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace QuameRix.Win;

/// <summary>
/// Turns dropped data into a wheel payload: existing files first, otherwise the
/// first link found in a URL or text format.
/// </summary>
internal static class DropData
{
    public static WheelPayload? Read(IDataObject data)
    {
        try
        {
            // Once a file drop is present, the text formats are never tried, even when the file
            // list is rejected.
            if (data.GetDataPresent(DataFormats.FileDrop))
            {
                // Every path must exist, so one missing file or an empty list gives null rather
                // than a partial payload.
                if (data.GetData(DataFormats.FileDrop) is string[] files && files.Length != 0 && files.All(File.Exists))
                    return WheelPayload.ForFiles(files.Select(Path.GetFullPath));
                return null;
            }
            // The URL format is tried before Unicode and ANSI text, and the first format that
            // yields a link wins.
            foreach (var format in new[] { "UniformResourceLocatorW", DataFormats.UnicodeText, DataFormats.Text })
            {
                if (!data.GetDataPresent(format)) continue;
                // A string is used as it is; a MemoryStream is read as UTF-16 with trailing NULs
                // trimmed, but only for the URL format; anything else becomes null for
                // Links.Extract.
                var text = data.GetData(format) switch
                {
                    string s => s,
                    MemoryStream ms => format == "UniformResourceLocatorW" ? Encoding.Unicode.GetString(ms.ToArray()).TrimEnd('\0') : null,
                    _ => null,
                };
                var link = Links.Extract(text);
                if (link != null) return WheelPayload.ForLink(link);
            }
        }
        catch (COMException) { }
        catch (OutOfMemoryException) { }
        return null;
    }
}

/// <summary>
/// Platform image codec via Windows.Graphics.Imaging: encodes HEIC and AVIF where
/// an installed encoder supports them, and decodes whatever the installed
/// decoders cover. The available codecs are enumerated, never assumed.
/// </summary>
internal sealed class WicImageCodec : IPlatformImageCodec
{
    private readonly Dictionary<string, Guid> encoders = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> decoderExtensions = new(StringComparer.OrdinalIgnoreCase);

    public WicImageCodec()
    {
        try
        {
            foreach (var d in BitmapEncoder.GetEncoderInformationEnumerator())
            {
                // An encoder matches HEIC by its codec id or by a HEIF MIME type; a later match
                // replaces an earlier one for the same key.
                if (d.CodecId == BitmapEncoder.HeifEncoderId || d.MimeTypes.Any(m => m.Equals("image/heif", StringComparison.OrdinalIgnoreCase)))
                    encoders["heic"] = d.CodecId;
                if (d.MimeTypes.Any(m => m.Equals("image/avif", StringComparison.OrdinalIgnoreCase)))
                    encoders["avif"] = d.CodecId;
            }
            foreach (var d in BitmapDecoder.GetDecoderInformationEnumerator())
                foreach (var ext in d.FileExtensions)
                    decoderExtensions.Add(ext);
        }
        catch (Exception e)
        {
            Log.Write("WIC enumeration failed: " + e.Message);
        }
    }

    public bool CanEncode(string format) => encoders.ContainsKey(format);
    // The installed decoders list extensions with a leading dot.
    public bool CanDecode(string extension) => decoderExtensions.Contains(extension.StartsWith('.') ? extension : "." + extension);

    public void Encode(SkiaSharp.SKBitmap bitmap, string format, int quality, Stream output)
        => EncodeAsync(bitmap, format, quality, output).GetAwaiter().GetResult();

    private async Task EncodeAsync(SkiaSharp.SKBitmap bitmap, string format, int quality, Stream output)
    {
        // The encoder is fed BGRA bytes.
        using var source = bitmap.Copy(SkiaSharp.SKColorType.Bgra8888)
            ?? throw new InvalidDataException("Cannot read pixels");
        using var stream = new InMemoryRandomAccessStream();
        // Quality is a percentage mapped to 0.05–1, so 80 becomes 0.8 and 0 is raised to 0.05.
        var props = new BitmapPropertySet { ["ImageQuality"] = new BitmapTypedValue(Math.Clamp(quality / 100f, 0.05f, 1f), Windows.Foundation.PropertyType.Single) };
        // A format with no recorded encoder throws KeyNotFoundException here, so callers check
        // CanEncode first.
        var encoder = await BitmapEncoder.CreateAsync(encoders[format], stream, props);
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)source.Width, (uint)source.Height, 96, 96, source.Bytes);
        await encoder.FlushAsync();
        // The image is encoded into memory first, then written to the output in one call.
        output.Write(await ReadAllAsync(stream));
    }

    /// <summary>
    /// A WinRT stream's content, read back from position zero in one load of the stream's full
    /// size. The PDF rasterizer and the media frames read their rendered images with it too.
    /// </summary>
    internal static async Task<byte[]> ReadAllAsync(IRandomAccessStream stream)
    {
        using var reader = new DataReader(stream.GetInputStreamAt(0));
        // The whole stream is loaded in one call, with its size cast to uint.
        await reader.LoadAsync((uint)stream.Size);
        var bytes = new byte[stream.Size];
        reader.ReadBytes(bytes);
        return bytes;
    }

    public SkiaSharp.SKBitmap Decode(string path) => DecodeAsync(path).GetAwaiter().GetResult();

    private static async Task<SkiaSharp.SKBitmap> DecodeAsync(string path)
    {
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
        using var stream = await file.OpenReadAsync();
        var decoder = await BitmapDecoder.CreateAsync(stream);
        // A header check refuses oversized images before any pixels are decoded.
        if ((long)decoder.OrientedPixelWidth * decoder.OrientedPixelHeight > Imaging.MaxPixels)
            throw new InvalidDataException("Image exceeds 80 megapixels");
        // The pixels come out upright after EXIF rotation and converted to sRGB, in the same
        // premultiplied BGRA layout the encoder takes.
        var bitmap = await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, new BitmapTransform(), ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
        using (bitmap)
        {
            // Four bytes per BGRA pixel, so a 100×50 image needs 20,000 bytes.
            var byteLength = bitmap.PixelWidth * bitmap.PixelHeight * 4;
            var buffer = new Windows.Storage.Streams.Buffer((uint)byteLength);
            bitmap.CopyToBuffer(buffer);
            var pixels = new byte[byteLength];
            using (var reader = DataReader.FromBuffer(buffer)) reader.ReadBytes(pixels);
            var temp = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(bitmap.PixelWidth, bitmap.PixelHeight, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul));
            Marshal.Copy(pixels, 0, temp.GetPixels(), pixels.Length);
            // The decoded BGRA pixels are returned as an RGBA copy, and the BGRA bitmap is
            // disposed.
            var result = temp.Copy(SkiaSharp.SKColorType.Rgba8888);
            temp.Dispose();
            return result;
        }
    }
}
