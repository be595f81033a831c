/*
 * Loads image files into SkiaSharp bitmaps, applies edits such as resize, turn, crop, redact,
 * annotate, background, monochrome and watermark, and encodes the result to a stream. For TIFF,
 * loading tries a dedicated reader first; other files go to Skia's codec and then an optional
 * platform codec. Bitmaps decoded by Skia have their EXIF orientation baked into upright pixels,
 * so later edits work in display coordinates. Each edit returns a new bitmap for the caller to
 * dispose and leaves its input unchanged. MeasureText and DrawText share the same run splitting,
 * typeface choice and HarfBuzz shaping, so measured widths match drawn ones.
 */
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace QuameRix.Core;

public static class Imaging
{
    /// <summary>
    /// Upper bound on width × height, checked before pixel buffers are allocated in LoadWith and
    /// AddBackground.
    /// </summary>
    public const long MaxPixels = 80_000_000;

    /// <summary>
    /// Formats outside the built-in list are writable only when a platform codec is present and
    /// reports it can encode them; a null codec makes the comparison false.
    /// </summary>
    public static bool CanWrite(string format) => format switch
    {
        "jpg" or "png" or "gif" or "bmp" or "ico" or "webp" or "tiff" => true,
        _ => Platform.ImageCodec?.CanEncode(format) == true,
    };

    public static SKBitmap Load(string source)
    {
        // TIFF goes first to TiffCodec. If that throws NotSupportedException, the platform codec
        // takes over only when it can decode ".tiff"; otherwise the exception propagates.
        var format = FormatMatrix.ImageFormat(source);
        if (format == "tiff")
        {
            try { return TiffCodec.Read(File.ReadAllBytes(source)); }
            catch (NotSupportedException) when (Platform.ImageCodec?.CanDecode(".tiff") == true)
            { return Platform.ImageCodec.Decode(source); }
        }
        // SKCodec.Create returns null for data Skia cannot recognize, which sends the file to the
        // platform codec below.
        using var codec = SKCodec.Create(source);
        if (codec is not null) return LoadWith(codec);
        // The extension is passed with its leading dot, the same form used for the TIFF probe
        // above. Bitmaps from the platform codec bypass LoadWith's pixel cap and orientation step.
        if (Platform.ImageCodec?.CanDecode(Path.GetExtension(source)) == true)
        {
            return Platform.ImageCodec.Decode(source);
        }
        // HEIC and AVIF get a distinct message key so callers can tell a missing codec apart from
        // an unreadable file.
        throw new InvalidDataException(format is "heic" or "avif"
            ? "image-codec-missing" : "Unsupported image");
    }

    /// <summary>
    /// Decodes into a temporary Rgba8888 premultiplied bitmap, then redraws it upright into a new
    /// bitmap that the caller owns.
    /// </summary>
    private static SKBitmap LoadWith(SKCodec codec)
    {
        // The long cast keeps the product from overflowing int: 50000 × 50000 is 2.5 billion,
        // which is above int.MaxValue but still fits in a long and trips the cap.
        if ((long)codec.Info.Width * codec.Info.Height > MaxPixels)
        {
            throw new InvalidDataException("Image exceeds 80 megapixels");
        }
        var info = new SKImageInfo(
            codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var bitmap = new SKBitmap(info);
        var result = codec.GetPixels(info, bitmap.GetPixels());
        // IncompleteInput is accepted, so a truncated file still yields a bitmap instead of an
        // error.
        if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
        {
            throw new InvalidDataException("Cannot decode image");
        }
        // EXIF orientation: normalize to upright pixels so immediate result.
        var origin = codec.EncodedOrigin;
        // In SKEncodedOrigin, LeftTop and every value after it involve a quarter turn, so the
        // output swaps width and height. TopLeft matches no case below and is drawn unchanged.
        bool swap = origin >= SKEncodedOrigin.LeftTop;
        var oriented = new SKBitmap(new SKImageInfo(
            swap ? bitmap.Height : bitmap.Width,
            swap ? bitmap.Width : bitmap.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(oriented);
        // clear first: axis-aligned EXIF transforms still clip their transparent corners
        canvas.Clear(SKColors.Transparent);
        switch (origin)
        {
            case SKEncodedOrigin.TopRight:    // mirrored horizontally
                canvas.Translate(oriented.Width, 0); canvas.Scale(-1, 1); break;
            case SKEncodedOrigin.BottomRight: // rotated 180
                canvas.Translate(oriented.Width, oriented.Height); canvas.RotateDegrees(180); break;
            case SKEncodedOrigin.BottomLeft:  // mirrored vertically
                canvas.Translate(0, oriented.Height); canvas.Scale(1, -1); break;
            case SKEncodedOrigin.LeftTop:     // mirrored + rotated 90 CW
                // No translate is needed here: scaling y by -1 and then rotating 90° maps (x, y)
                // to (y, x), a plain transpose that stays inside the swapped bounds.
                canvas.RotateDegrees(90); canvas.Scale(1, -1); break;
            case SKEncodedOrigin.RightTop:    // rotated 90 CW
                canvas.Translate(oriented.Width, 0); canvas.RotateDegrees(90); break;
            case SKEncodedOrigin.RightBottom: // mirrored + rotated 90 CW
                canvas.Translate(oriented.Width, oriented.Height); canvas.RotateDegrees(90);
                canvas.Scale(-1, 1); break;
            case SKEncodedOrigin.LeftBottom:  // rotated 90 CCW
                canvas.Translate(0, oriented.Height); canvas.RotateDegrees(270); break;
        }
        canvas.DrawBitmap(bitmap, 0, 0);
        return oriented;
    }

    public static bool HasTransparency(SKBitmap bitmap)
    {
        // sampled so the express decision stays quick on large images
        var stepX = Math.Max(1, bitmap.Width / 256);
        var stepY = Math.Max(1, bitmap.Height / 256);
        for (var y = 0; y < bitmap.Height; y += stepY)
        {
            for (var x = 0; x < bitmap.Width; x += stepX)
            {
                // Returns on the first sampled pixel whose alpha is below 255. Pixels between
                // sample points are never read. For 1000 × 1000, the step is 3, so about 334 × 334
                // pixels are checked.
                if (bitmap.GetPixel(x, y).Alpha < 255) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Picks the output format used to keep a source's format. Formats without an entry here, such
    /// as gif or heic, fall back to png.
    /// </summary>
    public static string SameFormat(string source) => FormatMatrix.ImageFormat(source) switch
    {
        "jpg" => "jpg",
        "webp" => "webp",
        "tiff" => "tiff",
        "bmp" => "bmp",
        _ => "png",
    };

    public static void Encode(SKBitmap bitmap, string format, int quality, Stream stream)
    {
        // JPEG has no alpha channel, so transparent images are composited onto white first. The
        // recursive call ends because the opaque white clear leaves no transparency.
        if (format == "jpg" && HasTransparency(bitmap))
        {
            using var flattened = Flatten(bitmap, SKColors.White);
            Encode(flattened, format, quality, stream);
            return;
        }
        SKEncodedImageFormat encoderFormat;
        switch (format)
        {
            case "tiff": TiffCodec.Write(bitmap, stream); return;
            case "bmp": BmpCodec.Write(bitmap, stream); return;
            case "ico": IcoCodec.Write(bitmap, stream); return;
            case "gif":
                GifEncoder.Write([bitmap], stream, 0, Math.Max(bitmap.Width, bitmap.Height), false);
                return;
            // HEIC and AVIF are written only through the platform codec. If it is absent or
            // refuses the format, the same message key as Load is raised.
            case "heic" or "avif":
                // honest refusal: probe before advertising
                if (Platform.ImageCodec is not { } codec || !codec.CanEncode(format))
                    throw new InvalidDataException("image-codec-missing");
                codec.Encode(bitmap, format, quality, stream);
                return;
            case "jpg": encoderFormat = SKEncodedImageFormat.Jpeg; break;
            case "png": encoderFormat = SKEncodedImageFormat.Png; break;
            case "webp": encoderFormat = SKEncodedImageFormat.Webp; break;
            default: throw new ArgumentException("Unsupported encoder");
        }
        // Skia's Encode returns null on failure; that becomes an exception here instead of an
        // empty write.
        using var data = bitmap.Encode(encoderFormat, quality)
            ?? throw new InvalidDataException("Encoding failed");
        data.SaveTo(stream);
    }

    /// <summary>Composite a transparent bitmap over an opaque color.</summary>
    public static SKBitmap Flatten(SKBitmap bitmap, SKColor color, int padding = 0)
    {
        // The padding is added on every side: a 100 × 50 bitmap with padding 10 becomes 120 × 70,
        // with the source drawn at (10, 10) over the solid color.
        var info = new SKImageInfo(
            bitmap.Width + padding * 2, bitmap.Height + padding * 2,
            SKColorType.Rgba8888, SKAlphaType.Premul);
        var result = new SKBitmap(info);
        using var canvas = new SKCanvas(result);
        canvas.Clear(color);
        canvas.DrawBitmap(bitmap, padding, padding);
        return result;
    }

    /// <summary>(width, height) the resize options aim for, aspect preserved.</summary>
    public static (int Width, int Height) ResizeTarget(int width, int height, IReadOnlyDictionary<string, string> options)
    {
        // A trailing "%" scales both sides by that percentage, and this branch can enlarge: 4000 ×
        // 3000 at "50%" gives 2000 × 1500. Each side is at least 1.
        var size = options.GetValueOrDefault("size", "50%");
        if (size.EndsWith('%') && double.TryParse(size.AsSpan(0, size.Length - 1),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var percent))
        {
            return (Math.Max(1, (int)Math.Round(width * percent / 100)),
                    Math.Max(1, (int)Math.Round(height * percent / 100)));
        }
        // Other sizes set a target long side. "custom" reads the "custom" option clamped to
        // 16..16000 and uses 1600 if that is unparseable; "long:N" uses N as given; anything else
        // uses 1024.
        var longSide = size switch
        {
            "custom" => double.TryParse(options.GetValueOrDefault("custom", "1600"),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var custom)
                ? Math.Clamp(custom, 16, 16000) : 1600.0,
            _ when size.StartsWith("long:") && int.TryParse(size.AsSpan("long:".Length),
                System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => 1024.0,
        };
        var scale = longSide / Math.Max(width, height);
        // The long-side modes never enlarge. Example: 4000 × 3000 with "long:1024" gives scale
        // 0.256 and returns 1024 × 768.
        if (scale >= 1) return (width, height);
        return (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
    }

    public static SKBitmap Resize(SKBitmap source, int width, int height)
    {
        var info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
        var result = new SKBitmap(info);
        using var canvas = new SKCanvas(result);
        using var image = SKImage.FromBitmap(source);
        canvas.Clear(SKColors.Transparent);                       // alpha survives resize
        // The whole source is stretched into the target rectangle, so the aspect ratio is kept
        // only when the width and height come from ResizeTarget.
        canvas.DrawImage(image, new SKRect(0, 0, width, height),
            new SKSamplingOptions(SKCubicResampler.Mitchell));    // Mitchell
        return result;
    }

    public static SKBitmap Turn(SKBitmap source, string turn)
    {
        // Quarter turns swap the output dimensions. "180", "flipH" and "flipV" keep them.
        bool quarter = turn is "cw" or "ccw";
        var info = new SKImageInfo(quarter ? source.Height : source.Width,
            quarter ? source.Width : source.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
        var result = new SKBitmap(info);
        using var canvas = new SKCanvas(result);
        canvas.Clear(SKColors.Transparent);  // transparent PNGs keep their alpha
        switch (turn)
        {
            // Translate then rotate maps source (x, y) to (W − y, x), where W is the result width.
            // The source's top-left therefore lands at the top-right, which is a clockwise turn.
            case "cw": canvas.Translate(result.Width, 0); canvas.RotateDegrees(90); break;
            case "ccw": canvas.Translate(0, result.Height); canvas.RotateDegrees(-90); break;
            case "180": canvas.Translate(result.Width, result.Height); canvas.RotateDegrees(180); break;
            case "flipH": canvas.Translate(result.Width, 0); canvas.Scale(-1, 1); break;
            case "flipV": canvas.Translate(0, result.Height); canvas.Scale(1, -1); break;
            default: throw new ArgumentException("Unknown turn");
        }
        canvas.DrawBitmap(source, 0, 0);
        return result;
    }

    public static SKBitmap Crop(SKBitmap source, NormalizedRect rect)
    {
        // The normalized rect is converted to pixel bounds for this bitmap's size, and those
        // bounds size the output.
        var pixels = rect.Pixels(source.Width, source.Height);
        var info = new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
        var result = new SKBitmap(info);
        // When ExtractSubset succeeds, the result shares pixels with the source. Copy detaches
        // them so the returned bitmap outlives the source, and the shared one is disposed.
        if (!source.ExtractSubset(result, pixels))
        {
            // If ExtractSubset fails, the source is drawn shifted so that the crop's top-left
            // lands at the origin.
            using var canvas = new SKCanvas(result);
            canvas.DrawBitmap(source, -pixels.Left, -pixels.Top);
        }
        else
        {
            var copied = result.Copy();
            result.Dispose();
            return copied;
        }
        return result;
    }

    public static SKBitmap Redact(SKBitmap source, IReadOnlyList<NormalizedRect> rects, bool pixelate)
    {
        // Rects are painted in order onto a copy. Pixelation always samples the untouched source,
        // so overlapping rects pixelate original content rather than earlier redactions.
        var result = source.Copy();
        using var canvas = new SKCanvas(result);
        using var black = new SKPaint { Color = SKColors.Black };
        foreach (var rect in rects)
        {
            var px = rect.Pixels(source.Width, source.Height);
            if (pixelate)
            {
                // Block size is one sixth of the region's shorter side, with a minimum of 8 px. A
                // 300 × 120 region gets 20 px blocks, so it is shrunk to 15 × 6 and scaled back
                // up.
                var block = Math.Max(8, Math.Min(px.Width, px.Height) / 6);
                var small = new SKImageInfo(Math.Max(1, px.Width / block), Math.Max(1, px.Height / block),
                    SKColorType.Rgba8888, SKAlphaType.Premul);
                using var crop = Crop(source, rect);
                using var shrunk = crop.Resize(small, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None));
                using var image = SKImage.FromBitmap(shrunk);
                // Nearest-neighbour upscaling turns each shrunk pixel into a hard-edged square
                // block instead of a blur.
                canvas.DrawImage(image, new SKRect(px.Left, px.Top, px.Right, px.Bottom),
                    new SKSamplingOptions(SKFilterMode.Nearest, SKMipmapMode.None));
            }
            else
            {
                canvas.DrawRect(px.Left, px.Top, px.Width, px.Height, black);
            }
        }
        return result;
    }

    public static SKColor ParseColor(string hex, SKColor fallback)
    {
        // Only exactly six hex digits are accepted, with an optional "#". "#1E88E5" gives red
        // 0x1E, green 0x88 and blue 0xE5 at full alpha. Three-digit forms, eight-digit forms and
        // null return the fallback.
        var h = (hex ?? "").Trim().TrimStart('#');
        return h.Length == 6
            && uint.TryParse(h, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var v)
                ? new SKColor((byte)(v >> 16), (byte)(v >> 8), (byte)v)
                : fallback;
    }

    /// <summary>Normalized, top-down annotations onto a copy of the bitmap.</summary>
    public static SKBitmap Annotate(SKBitmap source, IReadOnlyList<Annotation> shapes)
    {
        var result = source.Copy();
        using var canvas = new SKCanvas(result);
        double w = source.Width, h = source.Height;
        // Point coordinates are fractions of width and height. A single-element point array gets y
        // = 0.
        SKPoint P(double[] at) => new((float)(at[0] * w), (float)((at.Length > 1 ? at[1] : 0) * h));
        // Stroke widths are fractions of the shorter side, so 0.005 on a 2000 × 1000 image is a 5
        // px stroke, with a minimum of 1 px.
        var scale = Math.Min(w, h);

        foreach (var shape in shapes)
        {
            var color = ParseColor(shape.Color, new SKColor(0xE5, 0x39, 0x35));
            var width = (float)Math.Max(1, shape.Width * scale);
            using var stroke = new SKPaint { Color = color, IsAntialias = true, Style = SKPaintStyle.Stroke,
                StrokeWidth = width, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round };
            using var fill = new SKPaint { Color = color, IsAntialias = true, Style = SKPaintStyle.Fill };
            switch (shape.Kind)
            {
                case "rect" or "ellipse" or "highlight":
                    // Two-point shapes with fewer than two points are skipped. The rectangle is
                    // built from the min and max coordinates, so the points can be any two
                    // opposite corners.
                    if (shape.Points.Length < 2) break;
                    var a = P(shape.Points[0]); var b = P(shape.Points[1]);
                    var rect = new SKRect(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
                    // A highlight is a filled rectangle at alpha 90 of 255, so the content beneath
                    // stays visible.
                    if (shape.Kind == "highlight") { fill.Color = color.WithAlpha(90); canvas.DrawRect(rect, fill); }
                    else if (shape.Kind == "rect") canvas.DrawRect(rect, stroke);
                    else canvas.DrawOval(rect, stroke);
                    break;
                case "arrow":
                    if (shape.Points.Length < 2) break;
                    var from = P(shape.Points[0]); var to = P(shape.Points[1]);
                    canvas.DrawLine(from, to, stroke);
                    var angle = Math.Atan2(to.Y - from.Y, to.X - from.X);
                    // The arrowhead is a filled triangle whose side length is four stroke widths,
                    // with its two barbs at ±π/7 from the reversed shaft direction at the tip.
                    var head = width * 4;
                    using (var path = new SKPath())
                    {
                        path.MoveTo(to);
                        path.LineTo((float)(to.X - head * Math.Cos(angle - Math.PI / 7)), (float)(to.Y - head * Math.Sin(angle - Math.PI / 7)));
                        path.LineTo((float)(to.X - head * Math.Cos(angle + Math.PI / 7)), (float)(to.Y - head * Math.Sin(angle + Math.PI / 7)));
                        path.Close();
                        canvas.DrawPath(path, fill);
                    }
                    break;
                case "pen":
                    using (var path = new SKPath())
                    {
                        path.MoveTo(P(shape.Points[0]));
                        foreach (var point in shape.Points.Skip(1)) path.LineTo(P(point));
                        canvas.DrawPath(path, stroke);
                    }
                    break;
                case "text":
                    if (string.IsNullOrWhiteSpace(shape.Text)) break;
                    var at = P(shape.Points[0]);
                    // Text size is six stroke widths, with a minimum of 10 px. The baseline is
                    // moved down by one size so that the point marks roughly the top of the text.
                    var size = (float)Math.Max(10, shape.Width * scale * 6);
                    DrawText(canvas, shape.Text, at.X, at.Y + size, size, color, bold: true);
                    break;
            }
        }
        return result;
    }

    public static SKBitmap AddBackground(SKBitmap source, IReadOnlyDictionary<string, string> options)
    {
        var choice = options.GetValueOrDefault("color", "#FFFFFF");
        // The "color" option can be a hex value or "custom", which reads the "hex" option instead.
        // Unparseable values fall back to white.
        var fill = ParseColor(choice == "custom" ? options.GetValueOrDefault("hex", "#FFFFFF") : choice, SKColors.White);
        // Padding is a percentage of the longer side, clamped to 0..50. For 1000 × 600 at 10, it
        // is 100 px per side, giving 1200 × 800.
        var percent = double.TryParse(options.GetValueOrDefault("padding", "0"),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var fraction)
            ? Math.Clamp(fraction, 0, 50) : 0;
        var padding = (int)Math.Round(percent / 100 * Math.Max(source.Width, source.Height));
        // The padded size is checked against MaxPixels before Flatten allocates it.
        if ((long)(source.Width + 2 * padding) * (source.Height + 2 * padding) > MaxPixels)
            throw new InvalidDataException("Image exceeds 80 megapixels");
        return Flatten(source, fill, padding);
    }

    /// <summary>Monochrome with BT.709 luma and a slight contrast lift.</summary>
    public static SKBitmap Mono(SKBitmap source)
    {
        var result = new SKBitmap(source.Info);
        using var canvas = new SKCanvas(result);
        // The weights sum to 1.05 and the offset is -0.025, so grey v becomes 1.05v − 0.025.
        // Mid-grey 0.5 stays at 0.5 while darker and lighter tones spread apart, and values
        // outside 0..1 clamp.
        const float r = 0.22322999f;
        const float g = 0.75096f;
        const float b = 0.07581f;
        // Skia reads the offset column in 0..1 units, not 0..255.
        const float offset = -0.025f;
        // Each of the first three rows writes the same weighted sum to R, G and B. The last row
        // passes alpha through unchanged.
        using var filter = SKColorFilter.CreateColorMatrix(
        [
            r, g, b, 0, offset, r, g, b, 0, offset,
            r, g, b, 0, offset, 0, 0, 0, 1, 0,
        ]);
        using var paint = new SKPaint { ColorFilter = filter };
        canvas.Clear(SKColors.Transparent);
        canvas.DrawBitmap(source, 0, 0, paint);
        return result;
    }

    public static SKBitmap Watermark(SKBitmap source, string text, string position)
    {
        text = text.Trim();
        if (text.Length == 0) throw new ArgumentException("nothing-to-do");
        var result = source.Copy();
        using var canvas = new SKCanvas(result);
        // Text size is 4.5% of the shorter side, with a minimum of 12: a 2000 × 1000 image gets 45
        // px text. The margin equals the size.
        var size = (float)Math.Max(12, Math.Min(source.Width, source.Height) * 0.045);
        float margin = size, textWidth = MeasureText(text, size, bold: true);
        // Semi-transparent white with a drop shadow, so the mark shows on both light and dark
        // areas.
        var color = new SKColor(255, 255, 255, 140);
        void At(float x, float baseline) => DrawText(canvas, text, x, baseline, size, color, bold: true, shadow: true);
        switch (position)
        {
            case "bl": At(margin, source.Height - margin); break;
            // The baseline sits 0.35 × size below the vertical center, which centers the glyphs
            // roughly on their body rather than on the baseline.
            case "center": At((source.Width - textWidth) / 2, (source.Height + size * 0.7f) / 2); break;
            case "tile":
                // Tiles are spaced three sizes apart horizontally and four sizes apart vertically.
                // Odd rows are shifted half a cell so the marks form a staggered grid.
                var cellX = textWidth + size * 3; var cellY = size * 4;
                var row = 0;
                for (float y = margin + size; y < source.Height + size; y += cellY, row++)
                {
                    // Starting one cell left of the margin lets partially visible marks cover the
                    // left edge. The y loop likewise runs one size past the bottom.
                    for (float x = margin - cellX + (row % 2 == 0 ? 0 : cellX / 2);
                         x < source.Width; x += cellX)
                        At(x, y);
                }
                break;
            // Any position other than "bl", "center" or "tile" places the mark at the bottom
            // right.
            default: At(source.Width - textWidth - margin, source.Height - margin); break;
        }
        return result;
    }

    /// <summary>A typeface whose glyphs this system can actually render.</summary>
    private static SKTypeface Typeface(string text, bool bold)
    {
        // The caller owns and disposes the returned typeface. Both MeasureText and DrawText use it
        // in a using declaration.
        var style = bold ? SKFontStyle.Bold : SKFontStyle.Normal;
        // a representative codepoint for the script, if any
        var ch = text.FirstOrDefault(static c => c is >= '\u0600' and <= '\u06ff' or >= '\ufb50' and <= '\ufeff');
        // For text containing an Arabic-block character, the listed families are tried in order.
        // The first that has a glyph for that character wins, and rejected candidates are
        // disposed.
        if (ch != 0)
        {
            foreach (var family in new[] { "Segoe UI", "Arial", "Tahoma", "Geeza Pro" })
            {
                var candidate = SKTypeface.FromFamilyName(family, style);
                if (candidate is not null && candidate.ContainsGlyph(ch)) return candidate;
                candidate?.Dispose();
            }
            // If no listed family fits, the font manager is asked for any font that covers the
            // character, with the default typeface as the last resort.
            return SKFontManager.Default.MatchCharacter(null, style, null, ch) ?? SKTypeface.Default;
        }
        return SKTypeface.FromFamilyName("Segoe UI", style) ?? SKTypeface.Default;
    }

    /// <summary>
    /// Split into maximal runs (text, rtl), returned in drawing order.
    /// </summary>
    public static IReadOnlyList<(string Text, bool Rtl)> BidiRuns(string text)
    {
        // Characters in U+0590..U+08FF or U+FB1D..U+FEFC count as right-to-left. Other letters and
        // digits count as left-to-right, and everything else is neutral.
        static int Kind(char ch) => ch is >= '\u0590' and <= '\u08ff'
            or >= '\ufb1d' and <= '\ufefc'
            ? 1 : char.IsLetterOrDigit(ch) ? 0 : -1;   // -1 = neutral (mark/space/punct)
        // The line direction comes from the first strong character. Text with no strong characters
        // is treated as left-to-right.
        bool overallRtl = text.Select(Kind).FirstOrDefault(k => k >= 0) == 1;
        // (builder, rtl) runs; neutrals stay with the preceding run
        var runs = new List<(System.Text.StringBuilder Text, bool Rtl)>();
        // Neutrals are buffered here until the next strong character shows which run they belong
        // to.
        var pending = new System.Text.StringBuilder();
        foreach (var ch in text)
        {
            var kind = Kind(ch);
            if (kind < 0) { pending.Append(ch); continue; }
            var strong = kind == 1;
            // A strong character matching the last run's direction extends that run, along with
            // any buffered neutrals.
            if (runs.Count > 0 && runs[^1].Rtl == strong) runs[^1].Text.Append(pending).Append(ch);
            else
            {
                // Example: for "Hi ", a right-to-left word and "!" on a left-to-right line, the
                // space joins "Hi " because that run matches the line. The word starts a
                // right-to-left run, and the trailing "!" joins it.
                if (pending.Length > 0)
                {
                    // neutrals between opposite runs take the line's direction
                    if (runs.Count > 0 && runs[^1].Rtl == overallRtl) runs[^1].Text.Append(pending);
                    else runs.Add((new System.Text.StringBuilder(pending.ToString()), overallRtl));
                }
                if (runs.Count > 0 && runs[^1].Rtl == strong) runs[^1].Text.Append(ch);
                else runs.Add((new System.Text.StringBuilder().Append(ch), strong));
            }
            pending.Clear();
        }
        // Trailing neutrals join the last run. A string with only neutrals becomes one run in the
        // line direction, and an empty string gives no runs.
        if (pending.Length > 0)
        {
            if (runs.Count > 0) runs[^1].Text.Append(pending);
            else runs.Add((pending, overallRtl));
        }
        var result = runs.Select(r => (r.Text.ToString(), r.Rtl)).ToList();
        // Only the order of runs is reversed here; characters within a run keep their logical
        // order for shaping.
        if (overallRtl) result.Reverse();  // right-to-left lines draw runs right to left
        return result;
    }

    // Shape per run with HarfBuzz so each script gets a font that has its glyphs.
    public static float MeasureText(string text, float size, bool bold)
    {
        // Sums the shaped advance of each run using that run's own typeface, matching the way
        // DrawText advances x.
        float width = 0;
        foreach (var (run, _) in BidiRuns(text))
        {
            using var typeface = Typeface(run, bold);
            using var measureFont = new SKFont(typeface, size);
            using var shaper = new SKShaper(typeface);
            width += shaper.Shape(run, measureFont).Width;
        }
        return width;
    }

    public static void DrawText(SKCanvas canvas, string text, float x, float baseline,
        float size, SKColor color, bool bold, bool shadow = false)
    {
        using var paint = new SKPaint { Color = color, IsAntialias = true };
        // The shadow has no offset: a blur of 10% of the text size in half-transparent black forms
        // a halo around the glyphs.
        if (shadow) paint.ImageFilter = SKImageFilter.CreateDropShadow(0, 0, size * 0.1f, size * 0.1f,
            new SKColor(0, 0, 0, 128));
        // Runs are drawn left to right, each with its own typeface, and x advances by each run's
        // shaped width.
        foreach (var (run, _) in BidiRuns(text))
        {
            using var typeface = Typeface(run, bold);
            using var font = new SKFont(typeface, size) { Subpixel = true, Edging = SKFontEdging.Antialias };
            using var shaper = new SKShaper(typeface);
            var shaped = shaper.Shape(run, font);
            // Runs that shape to no glyphs are skipped without moving x.
            if (shaped.Codepoints.Length == 0) continue;
            using var builder = new SKTextBlobBuilder();
            // After shaping, the codepoint array holds glyph IDs, which are narrowed to the 16-bit
            // IDs that text blobs take. The shaped points position each glyph relative to the
            // run's origin.
            builder.AddPositionedRun(
                shaped.Codepoints.Select(static c => (ushort)c).ToArray(), font,
                shaped.Points);
            using var blob = builder.Build();
            if (blob is not null) canvas.DrawText(blob, x, baseline, paint);
            x += shaped.Width;
        }
    }
}
