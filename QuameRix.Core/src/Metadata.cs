/*
 * Strips metadata from JPEG, PNG and WebP byte arrays by walking each container's segments or
 * chunks and copying only the kept ones into a new buffer. HasHiddenData is a byte-pattern check
 * for the same metadata. For JPEG, ExifOrientation reads the rotation from the Exif segment, which
 * is dropped, and WriteOrientation re-emits it as a minimal segment so photos still display
 * upright. Malformed structure throws InvalidDataException.
 */
using System.Buffers.Binary;
using System.Collections.Frozen;
using System.IO;
using System.Linq;
namespace QuameRix.Core;

public static class Metadata
{
    /// <summary>
    /// Chunk types copied through; text, time, EXIF and any other unlisted chunks are dropped.
    /// </summary>
    static readonly FrozenSet<string> PngKeep = "IHDR PLTE IDAT IEND tRNS gAMA cHRM sRGB iCCP sBIT pHYs bKGD acTL fcTL fdAT".Split(' ').ToFrozenSet();

    /// <summary>
    /// APP segments and comments are dropped unless they are JFIF APP0, ICC APP2 when keepIcc is
    /// set, or Adobe APP14; all other segments are copied. At SOS the rest of the file is copied
    /// unchanged.
    /// </summary>
    public static byte[] StripJpeg(byte[] jpeg, bool keepOrientation = true, bool keepIcc = true)
    {
        if (jpeg.Length < 4 || jpeg[0] is not 0xFF || jpeg[1] is not 0xD8) throw new InvalidDataException("Not a JPEG");
        // Modern JPEGs carry EXIF, XMP, comments and editor APP segments.
        // Preserve only decoder-visible display state and durable color management.
        using var output = new MemoryStream(jpeg.Length);
        output.Write(jpeg, 0, 2);
        int orientation = 1;
        int offset = 2;
        bool wroteOrientation = false;
        while (offset + 4 <= jpeg.Length)
        {
            if (jpeg[offset] is not 0xFF) throw new InvalidDataException("Corrupt JPEG");
            byte marker = jpeg[offset + 1];
            if (marker is 0xFF) { offset++; continue; }
            // RSTn, SOI and TEM have no length field, so only their two marker bytes are copied.
            bool standalone = marker is >= 0xD0 and <= 0xD7 or 0xD8 or 0x01;
            if (standalone) { output.Write(jpeg, offset, 2); offset += 2; continue; }
            if (marker is 0xD9) { output.Write(jpeg, offset, 2); return output.ToArray(); }
            ushort length = BinaryPrimitives.ReadUInt16BigEndian(jpeg.AsSpan(offset + 2));
            // The length counts its own two bytes but not the marker, so a segment spans 2 +
            // length bytes.
            if (length < 2 || offset + 2 + length > jpeg.Length) throw new InvalidDataException("Corrupt JPEG");
            var payload = jpeg.AsSpan(offset + 4, length - 2);
            bool keep = marker is not (>= 0xE0 and <= 0xEF or 0xFE)
                || marker is 0xE0 && payload.StartsWith("JFIF\0"u8)
                || marker is 0xE2 && keepIcc && payload.StartsWith("ICC_PROFILE\0"u8)
                || marker is 0xEE && payload.StartsWith("Adobe"u8);
            // The Exif APP1 itself is never kept. Only its orientation survives, read from the
            // TIFF data after the six-byte header.
            if (marker is 0xE1 && payload.StartsWith("Exif\0\0"u8)) orientation = ExifOrientation(payload[6..]);
            if (marker is 0xDA)
            {
                // The orientation segment is written here, just before SOS, when no kept segment
                // followed the Exif segment.
                if (keepOrientation && orientation is not 1 && !wroteOrientation) WriteOrientation(output, orientation);
                output.Write(jpeg, offset, jpeg.Length - offset);
                return output.ToArray();
            }
            if (keep)
            {
                // The new segment goes before the first kept non-APP0 segment, so JFIF stays right
                // after SOI. For example, SOI, APP0, Exif APP1 with orientation 6, DQT becomes
                // SOI, APP0, orientation APP1, DQT.
                if (marker is not 0xE0 && keepOrientation && orientation is not 1 && !wroteOrientation) { WriteOrientation(output, orientation); wroteOrientation = true; }
                output.Write(jpeg, offset, 2 + length);
            }
            offset += 2 + length;
        }
        throw new InvalidDataException("Corrupt JPEG");
    }

    static ushort U16(ReadOnlySpan<byte> s, bool little) => little ? BinaryPrimitives.ReadUInt16LittleEndian(s) : BinaryPrimitives.ReadUInt16BigEndian(s);
    static uint U32(ReadOnlySpan<byte> s, bool little) => little ? BinaryPrimitives.ReadUInt32LittleEndian(s) : BinaryPrimitives.ReadUInt32BigEndian(s);

    /// <summary>
    /// II selects little-endian and anything else big-endian. The IFD offset sits at byte 4, and
    /// the IFD holds a count followed by 12-byte entries. Returns tag 274 from the first IFD, or 1
    /// for short data, a bad offset, a missing tag or a value outside 1 to 8.
    /// </summary>
    public static int ExifOrientation(ReadOnlySpan<byte> tiff)
    {
        if (tiff.Length < 8) return 1;
        bool little = tiff[0] is (byte)'I';
        uint directory = U32(tiff[4..], little);
        // Long math avoids overflow when the directory offset is near uint.MaxValue.
        if (directory + 2L > tiff.Length) return 1;
        ushort count = U16(tiff[(int)directory..], little);
        for (int index = 0; index < count; index++) {
            int entry = (int)directory + 2 + index * 12;
            if (entry + 12 > tiff.Length) break;
            if (U16(tiff[entry..], little) is 274) { int orientation = U16(tiff[(entry + 8)..], little); return orientation is >= 1 and <= 8 ? orientation : 1; }
        }
        return 1;
    }

    /// <summary>
    /// Builds a big-endian TIFF with one SHORT Orientation entry and a zero next-IFD offset. The 6
    /// + 26 = 32 payload bytes give a length field of 34.
    /// </summary>
    static void WriteOrientation(Stream output, int orientation) {
        byte[] tiff = new byte[26];
        "MM"u8.CopyTo(tiff);
        BinaryPrimitives.WriteUInt16BigEndian(tiff.AsSpan(2), 42); BinaryPrimitives.WriteUInt32BigEndian(tiff.AsSpan(4), 8);
        BinaryPrimitives.WriteUInt16BigEndian(tiff.AsSpan(8), 1); BinaryPrimitives.WriteUInt16BigEndian(tiff.AsSpan(10), 274); BinaryPrimitives.WriteUInt16BigEndian(tiff.AsSpan(12), 3);
        BinaryPrimitives.WriteUInt32BigEndian(tiff.AsSpan(14), 1); BinaryPrimitives.WriteUInt16BigEndian(tiff.AsSpan(18), (ushort)orientation);
        var payload = "Exif\0\0"u8.ToArray().Concat(tiff).ToArray();
        Span<byte> header = [0xFF, 0xE1, 0, 0]; BinaryPrimitives.WriteUInt16BigEndian(header[2..], (ushort)(payload.Length + 2));
        output.Write(header); output.Write(payload);
    }

    /// <summary>
    /// Each chunk is length, type, data and CRC, so it spans 12 + length bytes. Kept chunks are
    /// copied whole, and bytes after IEND are dropped.
    /// </summary>
    public static byte[] StripPng(byte[] png)
    {
        ReadOnlySpan<byte> signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        if (png.Length < 8 || !png.AsSpan(0, 8).SequenceEqual(signature)) throw new InvalidDataException("Not a PNG");
        using var output = new MemoryStream(png.Length); output.Write(png, 0, 8);
        int offset = 8;
        while (offset + 12 <= png.Length)
        {
            int length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(offset));
            if (length < 0 || offset + 12L + length > png.Length) throw new InvalidDataException("Corrupt PNG");
            string kind = System.Text.Encoding.ASCII.GetString(png, offset + 4, 4);
            if (PngKeep.Contains(kind)) output.Write(png, offset, 12 + length);
            offset += 12 + length;
            if (kind is "IEND") return output.ToArray();
        }
        throw new InvalidDataException("Corrupt PNG");
    }

    /// <summary>
    /// The rebuilt RIFF size counts everything after the size field: the WEBP tag plus the kept
    /// chunks.
    /// </summary>
    public static byte[] StripWebp(byte[] webp)
    {
        if (webp.Length < 12 || !webp.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !webp.AsSpan(8, 4).SequenceEqual("WEBP"u8)) throw new InvalidDataException("Not a WebP");
        using var output = new MemoryStream(webp.Length); output.Write("WEBP"u8);
        int offset = 12;
        while (offset + 8 <= webp.Length)
        {
            string kind = System.Text.Encoding.ASCII.GetString(webp, offset, 4);
            // Sizes above int.MaxValue turn negative in the cast and fail the check below.
            int size = (int)BinaryPrimitives.ReadUInt32LittleEndian(webp.AsSpan(offset + 4));
            // Chunks are padded to an even length, so a size of 17 occupies 8 + 18 = 26 bytes.
            // Math.Min tolerates a missing final pad byte.
            int padded = size + (size & 1);
            if (size < 0 || offset + 8L + size > webp.Length) throw new InvalidDataException("Corrupt WebP");
            int bytes = Math.Min(8 + padded, webp.Length - offset);
            if (kind is "EXIF" or "XMP ") { offset += bytes; continue; } // Decoder-ignorable editor identity, not pixels
            // Byte 8 is the VP8X flags byte; clearing 0x0C turns off the EXIF and XMP presence
            // bits.
            var chunk = webp.AsSpan(offset, bytes).ToArray(); if (kind is "VP8X" && chunk.Length > 8) chunk[8] &= 0xF3;
            output.Write(chunk); offset += bytes;
        }
        var stripped = new byte[8 + output.Length]; "RIFF"u8.CopyTo(stripped); BinaryPrimitives.WriteUInt32LittleEndian(stripped.AsSpan(4), (uint)output.Length);
        output.ToArray().CopyTo(stripped, 8);
        return stripped;
    }

    /// Cheap byte-pattern check for metadata that stripping would remove.
    public static bool HasHiddenData(byte[] bytes, string format) =>
        format is "jpg" ? ContainsAny(bytes, "Exif\0\0"u8.ToArray(), "http://ns.adobe.com/xap"u8.ToArray(), "Photoshop 3.0"u8.ToArray()) || HasJpegComment(bytes)
        : format is "png" ? ContainsAny(bytes, "tEXt"u8.ToArray(), "iTXt"u8.ToArray(), "zTXt"u8.ToArray(), "eXIf"u8.ToArray(), "tIME"u8.ToArray())
        : format is "webp" ? ContainsAny(bytes, "EXIF"u8.ToArray(), "XMP "u8.ToArray())
        : false;

    /// <summary>
    /// Stops at the first SOS, so entropy-coded data is not searched for FF FE.
    /// </summary>
    static bool HasJpegComment(byte[] b) { for (int i = 2; i + 1 < b.Length; i++) { if (b[i] is 0xFF && b[i + 1] is 0xFE) return true; if (b[i] is 0xFF && b[i + 1] is 0xDA) break; } return false; }

    static bool ContainsAny(byte[] bytes, params byte[][] needles) => needles.Any(n => bytes.AsSpan().IndexOf(n) >= 0);
}
