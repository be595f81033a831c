using SkiaSharp;

namespace QuameRix.Core;

/// <summary>
/// Writes an ICO holding one PNG-compressed image.
/// </summary>
public static class IcoCodec
{
    public static void Write(SKBitmap source, Stream output)
    {
        // An ICO image is at most 256 pixels a side: a larger one is scaled to fit, never up.
        var (width, height) = Imaging.ResizeTarget(source.Width, source.Height,
            new Dictionary<string, string> { ["size"] = "long:256" });
        using var scaled = width == source.Width && height == source.Height ? null : Imaging.Resize(source, width, height);
        using var png = (scaled ?? source).Encode(SKEncodedImageFormat.Png, 100)
            ?? throw new InvalidDataException("Encoding failed");
        using var writer = new BinaryWriter(output, System.Text.Encoding.ASCII, true);
        // ICONDIR: reserved, type 1 (icon), one image.
        writer.Write((short)0);
        writer.Write((short)1);
        writer.Write((short)1);
        // ICONDIRENTRY: a side of 256 is written as 0; no palette, reserved, 1 plane, 32 bits, then
        // the PNG's length and its offset after the 6-byte directory and this 16-byte entry.
        writer.Write([(byte)(width % 256), (byte)(height % 256), 0, 0]);
        writer.Write((short)1);
        writer.Write((short)32);
        writer.Write((int)png.Size);
        writer.Write(6 + 16);
        writer.Write(png.AsSpan());
    }
}
