using SkiaSharp;

namespace QuameRix.Core;

/// <summary>
/// Writes frames as a GIF89a: each frame scaled down to fit the long side, given its own palette
/// by IndexedPng's median cut plus one transparent index, and LZW-coded.
/// </summary>
public static class GifEncoder
{
    /// <summary>
    /// <paramref name="delay"/> is in hundredths of a second; <paramref name="loop"/> plays the
    /// frames forever.
    /// </summary>
    public static void Write(IReadOnlyList<SKBitmap> frames, Stream output, int delay, int maxEdge, bool loop)
    {
        var fit = new Dictionary<string, string> { ["size"] = $"long:{maxEdge}" };
        var sizes = frames.Select(f => Imaging.ResizeTarget(f.Width, f.Height, fit)).ToList();
        // The logical screen holds the largest scaled frame; smaller frames are centred on it.
        var screenWidth = sizes.Max(s => s.Width);
        var screenHeight = sizes.Max(s => s.Height);
        using var writer = new BinaryWriter(output, System.Text.Encoding.ASCII, true);
        writer.Write("GIF89a"u8);
        writer.Write((ushort)screenWidth);
        writer.Write((ushort)screenHeight);
        // No global colour table (each frame brings its own), 8-bit colour resolution, background
        // index 0, no aspect ratio.
        writer.Write([0x70, 0, 0]);
        if (loop)
        {
            // NETSCAPE2.0 application extension with loop count 0: repeat forever.
            writer.Write([0x21, 0xFF, 11]);
            writer.Write("NETSCAPE2.0"u8);
            writer.Write([3, 1, 0, 0, 0]);
        }
        for (var f = 0; f < frames.Count; f++)
        {
            var (width, height) = sizes[f];
            using var scaled = width == frames[f].Width && height == frames[f].Height ? null : Imaging.Resize(frames[f], width, height);
            using var bitmap = BmpCodec.Unpremul(scaled ?? frames[f]);
            var px = bitmap.GetPixelSpan().ToArray();
            // GIF has no partial alpha: a pixel less than half opaque takes the transparent index
            // (one past the palette), every other pixel is quantized as opaque.
            var clear = new bool[width * height];
            for (var p = 0; p < clear.Length; p++)
            {
                clear[p] = px[p * 4 + 3] < 128;
                px[p * 4 + 3] = 255;
            }
            var transparent = clear.Contains(true);
            var (palette, index) = IndexedPng.Quantize(px, false, transparent ? 255 : 256);
            for (var p = 0; p < clear.Length; p++)
                if (clear[p]) index[p] = (byte)palette.Count;
            // The colour table holds 2^bits entries, at least 2.
            var bits = 1;
            while (1 << bits < palette.Count + (transparent ? 1 : 0)) bits++;

            // Graphic control extension: disposal 2 (restore to background) so a transparent or
            // smaller frame does not show the one before; the delay; the transparent index.
            writer.Write([0x21, 0xF9, 4, (byte)(2 << 2 | (transparent ? 1 : 0))]);
            writer.Write((ushort)delay);
            writer.Write([(byte)(transparent ? palette.Count : 0), 0]);
            // Image descriptor: position, size, a local colour table, not interlaced.
            writer.Write((byte)0x2C);
            writer.Write((ushort)((screenWidth - width) / 2));
            writer.Write((ushort)((screenHeight - height) / 2));
            writer.Write((ushort)width);
            writer.Write((ushort)height);
            writer.Write((byte)(0x80 | bits - 1));
            for (var c = 0; c < 1 << bits; c++)
            {
                var (r, g, b, _) = c < palette.Count ? palette[c] : default;
                writer.Write([IndexedPng.Byte(r), IndexedPng.Byte(g), IndexedPng.Byte(b)]);
            }
            Lzw(writer, index, Math.Max(2, bits));
        }
        writer.Write((byte)0x3B);
    }

    /// <summary>
    /// GIF's LZW: codes start one bit wider than the minimum code size and widen up to 12 bits; a
    /// clear code starts a new table when it is full. The codes go out in sub-blocks of at most
    /// 255 bytes, ended by an empty one.
    /// </summary>
    private static void Lzw(BinaryWriter writer, byte[] index, int minCodeSize)
    {
        int clear = 1 << minCodeSize, next = clear + 2, size = minCodeSize + 1;
        var table = new Dictionary<int, int>();
        using var data = new MemoryStream();
        int pending = 0, pendingBits = 0;
        void Emit(int code)
        {
            // Codes are packed from the least significant bit up.
            pending |= code << pendingBits;
            for (pendingBits += size; pendingBits >= 8; pendingBits -= 8, pending >>= 8)
                data.WriteByte((byte)pending);
            // The decoder adds its table entry one code later, so it widens after reading the
            // code the encoder widens after writing.
            if (next >= 1 << size) size++;
        }
        Emit(clear);
        var prefix = (int)index[0];
        for (var i = 1; i < index.Length; i++)
        {
            var key = prefix << 8 | index[i];
            if (table.TryGetValue(key, out var code))
            {
                prefix = code;
                continue;
            }
            Emit(prefix);
            prefix = index[i];
            // Entries stop at 4094, so codes never outgrow 12 bits.
            if (next < 4095)
                table[key] = next++;
            else
            {
                Emit(clear);
                table.Clear();
                next = clear + 2;
                size = minCodeSize + 1;
            }
        }
        Emit(prefix);
        Emit(clear + 1);
        if (pendingBits > 0)
            data.WriteByte((byte)pending);
        writer.Write((byte)minCodeSize);
        var bytes = data.GetBuffer();
        for (var i = 0; i < data.Length; i += 255)
        {
            var length = (int)Math.Min(255, data.Length - i);
            writer.Write((byte)length);
            writer.Write(bytes, i, length);
        }
        writer.Write((byte)0);
    }
}
