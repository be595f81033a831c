using SkiaSharp;

namespace QuameRix.Core;

/// <summary>
/// Writes 32-bit BMP whose BITMAPV4 header carries an alpha mask, so transparency survives, and
/// makes the unpremultiplied RGBA copies the other writers start from.
/// </summary>
public static class BmpCodec
{
    /// <summary>Writes a top-down 32-bit BGRA BMP (BI_BITFIELDS with an alpha mask).</summary>
    public static void Write(SKBitmap source, Stream output)
    {
        using var bitmap = Unpremul(source);
        var px = bitmap.GetPixelSpan().ToArray();
        // RGBA to BGRA, the byte order the masks below describe.
        for (var i = 0; i < px.Length; i += 4)
            (px[i], px[i + 2]) = (px[i + 2], px[i]);
        using var writer = new BinaryWriter(output, System.Text.Encoding.ASCII, true);
        // File header: "BM", file size, reserved, pixel offset (14-byte file header + 108-byte V4
        // header).
        writer.Write("BM"u8);
        writer.Write(14 + 108 + px.Length);
        writer.Write(0);
        writer.Write(14 + 108);
        // V4 header. A negative height stores the rows top-down, as the pixel bytes lie.
        writer.Write(108);
        writer.Write(bitmap.Width);
        writer.Write(-bitmap.Height);
        writer.Write((short)1);
        writer.Write((short)32);
        writer.Write(3);                          // BI_BITFIELDS
        writer.Write(px.Length);
        writer.Write(2835);                       // 72 dpi in pixels per metre, both axes
        writer.Write(2835);
        writer.Write(0);                          // no palette
        writer.Write(0);
        writer.Write(0x00FF0000u);                // red, green, blue and alpha masks
        writer.Write(0x0000FF00u);
        writer.Write(0x000000FFu);
        writer.Write(0xFF000000u);
        writer.Write(0x73524742u);                // 'sRGB' colour space; endpoints and gamma unused
        writer.Write(new byte[48]);
        writer.Write(px);
    }

    /// <summary>An unpremultiplied RGBA copy of the bitmap; the caller disposes it.</summary>
    public static SKBitmap Unpremul(SKBitmap source)
    {
        var info = new SKImageInfo(source.Width, source.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        var result = new SKBitmap(info);
        using (var pixmap = source.PeekPixels())
            pixmap.ReadPixels(info, result.GetPixels(), result.RowBytes, 0, 0);
        return result;
    }
}
