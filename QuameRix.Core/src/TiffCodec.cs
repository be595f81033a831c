/*
 * Write lays out a single-strip little-endian file: an 8-byte header, the deflated pixel bytes,
 * the directory, and then the two four-value arrays that the directory points to. Read parses the
 * first directory into a map from tag to values, checks size and layout, and decodes each strip
 * into one contiguous sample buffer through the private decoders. It then undoes horizontal
 * differencing and expands grey, palette or RGB samples into RGBA8888. Each decoder stops at an
 * expected length, and Read copies at most that length per strip.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using SkiaSharp;

namespace QuameRix.Core;

/// <summary>
/// TIFF reading and writing without a codec library.
/// <para>
/// Reads the first image of 8-bit, chunky, strip-based files (uncompressed,
/// LZW, Deflate or PackBits) in grey, RGB or palette colour, and writes
/// Deflate-compressed RGBA.
/// </para>
/// </summary>
public static class TiffCodec
{
 /// <summary>Writes a Deflate-compressed RGBA TIFF.</summary>
 public static void Write(SKBitmap source, Stream output)
 {
  using var bmp = BmpCodec.Unpremul(source);
  int w = bmp.Width, h = bmp.Height;

  // Deflate the whole image; one strip.  Little-endian throughout.
  byte[] pixels;
  using (var raw = new MemoryStream())
  {
   using (var z = new ZLibStream(raw, CompressionLevel.SmallestSize, leaveOpen: true))
    z.Write(bmp.GetPixelSpan());
   pixels = raw.ToArray();
  }

  var tags = new List<(ushort Tag, ushort Type, uint Count, uint Value)>();
  const uint dataOffset = 8;
  // Despite its name, this is the offset of the directory, which follows the header and pixel
  // data. For example, 1001 pixel bytes give 1009, which is rounded up to 1010, and the pad byte
  // written after the pixels puts the directory there.
  uint stripOffsets = dataOffset + (uint)pixels.Length;
  stripOffsets += stripOffsets & 1;                 // keep the IFD word-aligned
  // The directory is 2 + 144 + 4 = 150 bytes, so in the example above the bits-per-sample array
  // starts at 1160 and the sample-format array at 1168.
  uint bpsOffset = stripOffsets + 2 + 12 * 12 + 4;  // after the IFD: count, 12 entries, next pointer
  tags.Add((256, 4, 1, (uint)w));
  tags.Add((257, 4, 1, (uint)h));
  // Four 2-byte values need 8 bytes, more than fits in an entry, so this count and tag 339 point
  // to arrays written after the directory.
  tags.Add((258, 3, 4, bpsOffset));
  tags.Add((259, 3, 1, 8));                 // Deflate
  tags.Add((262, 3, 1, 2));                 // RGB, alpha as extra sample
  tags.Add((273, 4, 1, dataOffset));
  tags.Add((277, 3, 1, 4));                 // SamplesPerPixel
  tags.Add((278, 4, 1, (uint)h));           // one strip
  tags.Add((279, 4, 1, (uint)pixels.Length));
  tags.Add((284, 3, 1, 1));                 // chunky
  tags.Add((338, 3, 1, 2));                 // extra sample = unassociated alpha
  tags.Add((339, 3, 4, bpsOffset + 8));

  using var writer = new BinaryWriter(output, System.Text.Encoding.ASCII, true);
  writer.Write((byte)'I'); writer.Write((byte)'I');
  writer.Write((ushort)42);
  writer.Write(stripOffsets);
  writer.Write(pixels);
  if (pixels.Length % 2 == 1) writer.Write((byte)0);

  writer.Write((ushort)tags.Count);
  // TIFF requires directory entries in ascending tag order.
  foreach (var t in tags.OrderBy(x => x.Tag))
  {
   writer.Write(t.Tag); writer.Write(t.Type); writer.Write(t.Count);
   // A single SHORT is stored in the first two bytes of the 4-byte value field, and the other two
   // bytes are zero-filled.
   if (t.Type == 3 && t.Count == 1) { writer.Write((ushort)t.Value); writer.Write((ushort)0); }
   else writer.Write(t.Value);
  }
  writer.Write(0u);   // next IFD
  for (int i = 0; i < 4; i++) writer.Write((ushort)8);   // bits per sample
  for (int i = 0; i < 4; i++) writer.Write((ushort)1);   // sample format: unsigned integer
 }

 /// <summary>Reads the first IFD of a TIFF.</summary>
 public static SKBitmap Read(byte[] data)
 {
  if (data.Length < 8) throw new InvalidDataException("Not a TIFF");
  // Any first byte other than 'I' is read as big-endian.
  bool little = data[0] == 'I';
  uint U32(int p) => little ? BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(p))
                            : BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(p));
  ushort U16(int p) => little ? BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(p))
                              : BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(p));
  if (U16(2) != 42) throw new InvalidDataException("Not a TIFF");

  uint ifdAt = U32(4);
  if (ifdAt < 8 || ifdAt > data.Length - 2) throw new InvalidDataException("Bad TIFF IFD");
  int ifd = (int)ifdAt;
  int n = U16(ifd);
  // Each entry is 12 bytes after the 2-byte count, so this rejects a directory whose entries run
  // past the end of the data.
  if (ifd + 2 + 12L * n > data.Length) throw new InvalidDataException("Bad TIFF IFD");
  var tags = new Dictionary<ushort, uint[]>();
  for (int i = 0; i < n; i++)
  {
   int e = ifd + 2 + i * 12;
   ushort tag = U16(e), type = U16(e + 2);
   uint count = U32(e + 4);
   // Types not listed here, including RATIONAL, are sized as 4 bytes.
   int size = type switch { 3 => 2, 4 => 4, 1 or 2 or 7 => 1, _ => 4 };
   // Values totalling four bytes or fewer sit inline in the entry. Larger ones sit at the offset
   // stored there; for example, three SHORTs take 6 bytes and are read through the offset.
   long p = (long)size * count <= 4 ? e + 8 : U32(e + 8);
   // Values are truncated to what fits before the end of the data, and an offset past the end
   // yields an empty array.
   int fit = p >= data.Length ? 0 : (int)Math.Min(count, (data.Length - p) / size);
   var vals = new uint[fit];
   for (int k = 0; k < fit; k++)
    vals[k] = type switch
    {
     3 => U16((int)p + k * 2),
     4 => U32((int)p + k * 4),
     _ => data[(int)p + k],
    };
   // A repeated tag keeps the values of its last entry.
   tags[tag] = vals;
  }

  // Returns the first value of a tag, or the default when the tag is absent or has no values.
  uint Tag(ushort t, uint dflt) => tags.TryGetValue(t, out var v) && v.Length > 0 ? v[0] : dflt;
  int w = (int)Tag(256, 0), h = (int)Tag(257, 0);
  uint compression = Tag(259, 1), photo = Tag(262, 2);
  uint[] bps = tags.TryGetValue(258, out var bt) ? bt : new uint[] { 8 };
  int spp = (int)Tag(277, 1);
  uint pred = Tag(317, 1), planar = Tag(284, 1);
  if (w <= 0 || h <= 0 || (long)w * h > Imaging.MaxPixels)
   throw new InvalidDataException("Bad TIFF size");

  // Everything this codec does not handle: depths other than 8 bits,
  // planar layouts, tiled storage, more than four samples.
  if (bps.Any(x => x != 8) || planar != 1 || tags.ContainsKey(322) ||
      spp is < 1 or > 4)
   throw new NotSupportedException("TIFF variant");

  // Strips
  uint[] offsets = tags.GetValueOrDefault((ushort)273) ?? throw new InvalidDataException("No strips");
  uint[] sizes = tags.GetValueOrDefault((ushort)279) ?? throw new InvalidDataException("No strips");
  // This is rows per strip, capped at the image height.
  int rows = (int)Math.Min(Tag(278, (uint)h), (uint)h);
  int stride = w * spp;

  var raw = new byte[stride * h];
  {
   int written = 0;
   for (int s = 0; s < offsets.Length && s < sizes.Length && written < raw.Length; s++)
   {
    uint off = Math.Min(offsets[s], (uint)data.Length);
    var chunk = data.AsSpan((int)off, (int)Math.Min(sizes[s], (uint)data.Length - off)).ToArray();
    // Each strip fills one strip's worth of bytes, except the last, which fills only what remains.
    // With h = 10, 4 rows per strip and a stride of 30, the strips expect 120, 120 and 60 bytes.
    int expected = Math.Min(rows * stride, raw.Length - written);
    var cb = compression switch
    {
     1 => chunk,
     5 => LzwDecode(chunk, expected),
     8 or 32946 => Inflate(chunk, expected),
     32773 => PackBits(chunk, expected),
     _ => throw new NotSupportedException("TIFF compression " + compression),
    };
    // A short strip leaves zeros, and written still advances by the full expected amount, so later
    // strips stay row-aligned.
    Array.Copy(cb, 0, raw, written, Math.Min(cb.Length, expected));
    written += expected;
   }
  }

  // Each byte adds the same sample of the pixel to its left, wrapping modulo 256. The first pixel
  // of each row is stored as is.
  if (pred == 2)   // horizontal differencing
   for (int y = 0; y < h; y++)
    for (int x = spp; x < stride; x++)
     raw[y * stride + x] += raw[y * stride + x - spp];

  // The palette holds all red values, then all green, then all blue, as 16-bit values. The shift
  // keeps their high byte, and a byte index is always below 256.
  var map = tags.GetValueOrDefault((ushort)320);   // ColorMap (palette)
  // ExtraSamples 1 is associated (premultiplied) alpha; 2 and the rest are read as unassociated.
  var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, Tag(338, 2) == 1 ? SKAlphaType.Premul : SKAlphaType.Unpremul));
  var px = bmp.GetPixelSpan();
  for (int i = 0, o = 0; i < w * h; i++, o += 4)
  {
   int s = i * spp;
   switch (photo)
   {
    case 0 or 1:
            // Photometric 0 means zero is white, so grey is inverted; a second sample, if present,
            // becomes alpha.
            byte l = photo == 0 ? (byte)(255 - raw[s]) : raw[s];
            px[o] = px[o + 1] = px[o + 2] = l;
            px[o + 3] = spp > 1 ? raw[s + 1] : (byte)255;
            break;
    case 3 when map != null && map.Length >= 768:
            int idx = raw[s];
            px[o] = (byte)(map[idx] >> 8); px[o + 1] = (byte)(map[256 + idx] >> 8); px[o + 2] = (byte)(map[512 + idx] >> 8); px[o + 3] = 255;
            break;
    // RGB needs at least three samples, and a fourth sample becomes alpha.
    case 2 when spp >= 3:
            px[o] = raw[s]; px[o + 1] = raw[s + 1]; px[o + 2] = raw[s + 2];
            px[o + 3] = spp == 4 ? raw[s + 3] : (byte)255;
            break;
    default:
            // The bitmap is released before throwing, since the caller never receives it.
            bmp.Dispose();
            throw new NotSupportedException("TIFF colour space " + photo);
   }
  }
  return bmp;
 }

 static byte[] Inflate(byte[] data, int expected)
 {
  using var src = new MemoryStream(data);
  using var z = new ZLibStream(src, CompressionMode.Decompress);
  var o = new byte[Math.Max(0, expected)];
  int got = 0, r;
  while (got < o.Length && (r = z.Read(o, got, o.Length - got)) > 0) got += r;
  // A stream that ends early returns only the bytes decoded.
  return got == o.Length ? o : o[..got];
 }

 static byte[] PackBits(byte[] data, int expected)
 {
  var o = new List<byte>(expected);
  int p = 0;
  while (p < data.Length && o.Count < expected)
  {
   sbyte n = (sbyte)data[p++];
   // A header of 0 to 127 copies n + 1 literal bytes, a header of −1 to −127 repeats the next byte
   // 1 − n times, and −128 is skipped. The last run may go past expected, and Read copies only
   // expected bytes.
   if (n >= 0) { for (int i = 0; i <= n && p < data.Length; i++) o.Add(data[p++]); }
   else if (n != -128 && p < data.Length)
   {
    byte b = data[p++];
    for (int i = 0; i < 1 - n; i++) o.Add(b);
   }
  }
  return o.ToArray();
 }

 // MSB-first variable-width codes, 9→12 bits, TIFF's early-change flavour.
 static byte[] LzwDecode(byte[] data, int expected)
 {
  var o = new List<byte>(expected);
  int bit = 0, width;
  var table = new List<byte[]>(4096);

  void Reset()
  {
   table.Clear();
   for (int i = 0; i < 256; i++) table.Add(new[] { (byte)i });
   table.Add(Array.Empty<byte>()); // 256 = clear
   table.Add(Array.Empty<byte>()); // 257 = EOI
  }

  int Next()
  {
   // Running out of bits acts as end-of-information, so truncated data ends decoding.
   if (bit + width > data.Length * 8) return 257;
   int v = 0;
   for (int i = 0; i < width; i++)
   {
    int p = bit + i;
    // Bits are taken most significant first within each byte.
    v = (v << 1) | (data[p >> 3] >> (7 - (p & 7)) & 1);
   }
   bit += width;
   return v;
  }

  Reset();
  bit = 0; width = 9;
  byte[]? prev = null;
  while (o.Count < expected)
  {
   int code = Next();
   if (code == 257) break;
   if (code == 256) { Reset(); width = 9; prev = null; continue; }

   byte[] entry;
   if (code < table.Count) entry = table[code];
   else if (prev != null)
   {
    // A code one past the table is the previous string plus its own first byte.
    entry = [.. prev, prev[0]];
   }
   else break;

   o.AddRange(entry);
   // The table stops growing at 4096 entries, the 12-bit limit.
   if (prev != null && table.Count < 4096) table.Add([.. prev, entry[0]]);
   prev = entry;

   // TIFF switches one code early
   if (table.Count + 1 >= (1 << width) && width < 12) width++;
  }
  return o.ToArray();
 }
}
