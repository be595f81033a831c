/*
 * Writes a palette PNG by hand. Write converts the source to unpremultiplied RGBA and checks for
 * any non-opaque pixel. It gets a palette and per-pixel indices from Quantize, then emits the
 * signature, IHDR, PLTE, an optional tRNS and one zlib IDAT and IEND through Chunk, whose CRC
 * comes from Crc32. Quantize histograms pixels by coarsened color keys, MedianCut reduces the
 * averaged buckets to at most the requested count, and each key is matched to its nearest entry
 * once and cached.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using SkiaSharp;

namespace QuameRix.Core;

/// <summary>
/// Writes a bitmap as an indexed-color PNG with an optimized palette:
/// median cut in RGBA space, weighted nearest match without dithering
/// (error diffusion inflates deflate output), alpha kept as tRNS.
/// </summary>
public static class IndexedPng
{
    public static byte[] Write(SKBitmap source, int colors)
    {
        // Clamps the count so it fits one index byte: 300 becomes 256 and 0 becomes 2.
        colors = Math.Clamp(colors, 2, 256);
        using var bitmap = BmpCodec.Unpremul(source);
        var width = bitmap.Width;
        var height = bitmap.Height;
        var px = bitmap.GetPixelSpan().ToArray();
        var alpha = false;
        // Any alpha below 255 switches Quantize to alpha-aware keys and adds a tRNS chunk.
        for (var i = 3; i < px.Length; i += 4)
            if (px[i] < 255) { alpha = true; break; }

        var (palette, index) = Quantize(px, alpha, colors);

        using var output = new MemoryStream();
        output.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
        // Bit depth 8 with color type 3 (palette). The remaining compression, filter and interlace
        // bytes stay zero.
        ihdr[8] = 8;
        ihdr[9] = 3;
        Chunk(output, "IHDR", ihdr);
        Chunk(output, "PLTE", palette.SelectMany(c => new[] { Byte(c.R), Byte(c.G), Byte(c.B) }).ToArray());
        if (alpha)
            Chunk(output, "tRNS", palette.Select(c => Byte(c.A)).ToArray());

        using (var raw = new MemoryStream())
        {
            using (var zlib = new ZLibStream(raw, CompressionLevel.SmallestSize, leaveOpen: true))
                for (var y = 0; y < height; y++)
                {
                    // Each scanline starts with filter type 0 (None), followed by its width index
                    // bytes.
                    zlib.WriteByte(0);
                    zlib.Write(index, y * width, width);
                }
            // The inner using closes the zlib stream first, so its trailing bytes are flushed into
            // raw before they are copied into the IDAT chunk.
            Chunk(output, "IDAT", raw.ToArray());
        }
        Chunk(output, "IEND", []);
        return output.ToArray();
    }

    /// <summary>
    /// Builds a palette of at most <paramref name="colors"/> entries for RGBA bytes and maps every
    /// pixel to it; <paramref name="alpha"/> lets alpha take part in bucketing. GifEncoder shares it.
    /// </summary>
    internal static (List<(double R, double G, double B, double A)> Palette, byte[] Index) Quantize(byte[] px, bool alpha, int colors)
    {
        // With alpha, the top 4 bits of each channel form a 16-bit key: (200, 100, 50, 255) gives
        // 12<<12 | 6<<8 | 3<<4 | 15 = 50751. Without alpha, the top 5 bits of R, G and B form a
        // 15-bit key.
        int Key(int i) => alpha
            ? px[i] >> 4 << 12 | px[i + 1] >> 4 << 8 | px[i + 2] >> 4 << 4 | px[i + 3] >> 4
            : px[i] >> 3 << 10 | px[i + 1] >> 3 << 5 | px[i + 2] >> 3;
        var hist = new Dictionary<int, (long R, long G, long B, long A, long Count)>();
        for (var i = 0; i < px.Length; i += 4)
        {
            var key = Key(i);
            hist.TryGetValue(key, out var c);
            // Channel sums are stored, not colors, so each bucket later averages to the true mean
            // of its pixels.
            hist[key] = (c.R + px[i], c.G + px[i + 1], c.B + px[i + 2], c.A + px[i + 3], c.Count + 1);
        }

        var palette = MedianCut(hist.Values.Select(b => ((double)b.R / b.Count, (double)b.G / b.Count, (double)b.B / b.Count, (double)b.A / b.Count, b.Count)).ToList(), colors);

        var map = new Dictionary<int, byte>();
        var index = new byte[px.Length / 4];
        for (int p = 0, i = 0; p < index.Length; p++, i += 4)
        {
            var key = Key(i);
            // The palette match is computed once per key, from the first pixel seen with that key,
            // and every later pixel in the bucket reuses it.
            if (!map.TryGetValue(key, out var match))
            {
                var best = 0;
                var bestDist = double.MaxValue;
                for (var c = 0; c < palette.Count; c++)
                {
                    var (r, g, b, a) = palette[c];
                    // Channel-weighted RGBA distance.
                    var d = 3 * Sq(r - px[i]) + 4 * Sq(g - px[i + 1]) + 2 * Sq(b - px[i + 2]) + 3 * Sq(a - px[i + 3]);
                    // The strict comparison keeps the earliest palette entry on ties.
                    if (d < bestDist) { bestDist = d; best = c; }
                }
                map[key] = match = (byte)best;
            }
            index[p] = match;
        }
        return (palette, index);
    }

    private static double Sq(double v) => v * v;
    internal static byte Byte(double v) => (byte)Math.Clamp(Math.Round(v), 0, 255);

    /// Binary-split median cut: the box with the largest axis range,
    /// weighted by its pixel count, splits at the count median.
    private static List<(double R, double G, double B, double A)> MedianCut(List<(double R, double G, double B, double A, long)> colors, int target)
    {
        // Starts from one box holding every bucket. Each pass splits one box in two until the
        // target count is reached or nothing can be split.
        var boxes = new List<List<(double R, double G, double B, double A, long Count)>> { colors };
        while (boxes.Count < target)
        {
            var pick = -1;
            var pickScore = 0.0;
            var pickAxis = 0;
            for (var i = 0; i < boxes.Count; i++)
            {
                var box = boxes[i];
                if (box.Count < 2)
                    continue;
                double[] ranges =
                [
                    box.Max(c => c.R) - box.Min(c => c.R),
                    box.Max(c => c.G) - box.Min(c => c.G),
                    box.Max(c => c.B) - box.Min(c => c.B),
                    box.Max(c => c.A) - box.Min(c => c.A),
                ];
                var axis = Array.IndexOf(ranges, ranges.Max());
                // Score is widest range × ln(1 + pixels): a range of 100 over 1000 pixels scores
                // about 690.8. A zero-range box scores 0 and is never picked.
                var score = ranges[axis] * Math.Log(1 + box.Sum(c => c.Count));
                if (score > pickScore)
                {
                    pickScore = score;
                    pick = i;
                    pickAxis = axis;
                }
            }
            // Stops early when no box has two or more buckets with a nonzero range, leaving fewer
            // entries than the target.
            if (pick < 0)
                break;
            Func<(double R, double G, double B, double A, long Count), double> key = pickAxis switch { 0 => c => c.R, 1 => c => c.G, 2 => c => c.B, _ => c => c.A };
            var sorted = boxes[pick].OrderBy(key).ToList();
            // Splits after the first bucket where the running count reaches half, but the loop
            // never reaches the last bucket, so both halves keep at least one. Counts 1, 1, 8
            // (half 5) never reach 5 inside the loop, so the split stays 1, giving [1] and [1, 8].
            var half = sorted.Sum(c => c.Count) / 2;
            long running = 0;
            var split = 1;
            for (var i = 0; i < sorted.Count - 1; i++)
            {
                running += sorted[i].Count;
                if (running >= half)
                {
                    split = i + 1;
                    break;
                }
            }
            boxes[pick] = sorted.GetRange(0, split);
            boxes.Add(sorted.GetRange(split, sorted.Count - split));
        }
        // Each palette entry is the count-weighted mean of its box's buckets.
        return boxes.Where(b => b.Count > 0).Select(b =>
        {
            var total = (double)b.Sum(c => c.Count);
            return (b.Sum(c => c.R * c.Count) / total, b.Sum(c => c.G * c.Count) / total, b.Sum(c => c.B * c.Count) / total, b.Sum(c => c.A * c.Count) / total);
        }).ToList();
    }

    /// <summary>
    /// Layout: a 4-byte big-endian length of the data alone, the type, the data, then a CRC over
    /// the type and data.
    /// </summary>
    public static void Chunk(Stream output, string type, byte[] data)
    {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        output.Write(length);
        var typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
        output.Write(typeBytes);
        output.Write(data);
        var crc = Crc32.Compute(typeBytes, data);
        Span<byte> crcBytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crcBytes, crc);
        output.Write(crcBytes);
    }
}

public static class Crc32
{
    /// <summary>
    /// Table for the reflected 0xEDB88320 polynomial, the CRC-32 used by PNG.
    /// </summary>
    private static readonly uint[] Table = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++)
            c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    /// <summary>
    /// The parts are hashed as one continuous stream, so Compute(type, data) equals the CRC of
    /// their concatenation.
    /// </summary>
    public static uint Compute(params byte[][] parts)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var part in parts)
            foreach (var b in part)
                crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFF;
    }
}
