using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace QuameRix.Core;

/// <summary>
/// عمليات PDF المشتركة فوق PdfSharp: الفتح، إضافة صفحة من صورة،
/// تحليل نطاقات الصفحات، التدوير، إزالة البيانات الوصفيّة والضغط.
/// </summary>
public static class PdfTools
{
    /// <summary>
    /// يفتح ملفّ PDF، ويحوّل أخطاء القراءة (ملفّ تالف أو محميّ بكلمة
    /// مرور) إلى <see cref="InvalidDataException"/> برسالة مفهومة.
    /// </summary>
    public static PdfDocument Open(string path, PdfDocumentOpenMode mode = PdfDocumentOpenMode.Modify)
    {
        try
        {
            // Password-protected or damaged files surface as one of the filtered exception types;
            // anything else propagates unchanged.
            return PdfReader.Open(path, mode);
        }
        catch (Exception ex) when (
            ex is PdfSharp.Pdf.IO.PdfReaderException or
                InvalidOperationException or NotSupportedException or FormatException)
        {
            throw new InvalidDataException(
                $"Cannot read PDF (it may be password-protected or damaged): {ex.Message}", ex);
        }
    }

    /// <summary>
    /// صفحة واحدة بحجم الصورة. نعيد ترميز كلّ صورة قبل تضمينها:
    /// JPEG عادةً، وPNG إن كانت فيها شفافية لأنّ JPEG لا يحتملها.
    /// </summary>
    public static void AddImagePage(PdfDocument document, string imagePath)
    {
        using var sk = Imaging.Load(imagePath);
        // The PNG or JPEG choice is made before page sizing because both encodings keep the
        // bitmap's pixel size.
        using var data = Imaging.HasTransparency(sk)
            ? sk.Encode(SKEncodedImageFormat.Png, 100)
            : sk.Encode(SKEncodedImageFormat.Jpeg, 90);
        using var stream = new MemoryStream(data.ToArray(), writable: false);
        using var image = XImage.FromStream(stream);

        var page = document.AddPage();
        // بكسل واحد = 0.75 نقطة
        page.Width = XUnit.FromPoint(sk.Width * 0.75);
        page.Height = XUnit.FromPoint(sk.Height * 0.75);
        using var graphics = XGraphics.FromPdfPage(page);
        graphics.DrawImage(image, 0, 0, page.Width.Point, page.Height.Point);
    }

    /// <summary>
    /// يحلّل نصّ نطاقات مثل <c>"1-3, 5, 7-"</c> إلى أزواج صفحات تبدأ
    /// من الصفر، مقصوصة إلى عدد الصفحات. ما لا يُفهم أو يقع خارج
    /// الصفحات يُتجاهل.
    /// </summary>
    public static IReadOnlyList<(int First, int Last)> ParseRanges(string? text, int pageCount)
    {
        var result = new List<(int First, int Last)>();
        var raw = text ?? "";

        // The Arabic comma and semicolon are accepted as separators alongside the ASCII comma.
        foreach (var chunk in raw.Split([',', '،', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // More than one dash leaves extra halves unread; only the first two parts count.
            var halves = chunk.Split('-', StringSplitOptions.TrimEntries);

            if (!int.TryParse(halves[0], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var first))
            {
                // "-5" = من الصفحة الأولى حتى الصفحة 5
                first = halves.Length > 1 && halves[0] == "" ? 1 : -1;
            }
            if (first < 0)
            {
                continue;
            }
            // "5" وحدها = صفحة واحدة، و"3-" = من الصفحة 3 حتى النهاية.
            var last = halves.Length > 1
                ? (int.TryParse(halves[1], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var l) ? l : pageCount)
                : first;
            // Reversed ranges are normalised, so "5-2" reads as 2-5. Example with 10 pages: "8-20"
            // clamps to 8-10 and yields (7, 9).
            var from = Math.Max(1, Math.Min(first, last));
            var to = Math.Min(pageCount, Math.Max(first, last));
            // A range lying fully past the last page, or a zero page count, gives from above to
            // and is dropped.
            if (from <= to)
            {
                result.Add((from - 1, to - 1));
            }
        }

        return result;
    }

    /// <summary>
    /// <c>pdf-flip</c>: مقدار التدوير بالدرجات (90/270/180) لاتجاه
    /// التدوير المطلوب.
    /// </summary>
    public static int TurnDegrees(string? turn) => turn switch
    {
        "cw" => 90,
        "ccw" => 270,
        "180" => 180,
        _ => throw new ArgumentException("pdf-flip")
    };

    public static void Turn(PdfDocument pdf, int degrees)
    {
        foreach (var page in pdf.Pages)
        {
            // The double modulo keeps the result in 0..359 even if an existing Rotate value is
            // negative.
            page.Rotate = ((page.Rotate + degrees) % 360 + 360) % 360;
        }
    }

    /// <summary>
    /// يزيل البيانات الوصفيّة. نجمع المفاتيح أوّلاً قبل أيّ حذف — لا يجوز
    /// تعديل قاموس ما أثناء التنقّل فيه.
    /// </summary>
    public static void StripMetadata(PdfDocument pdf)
    {
        foreach (var key in pdf.Info.Elements.Keys.ToArray())
        {
            pdf.Info.Elements.Remove(key);
        }
        // /Metadata على الفهرس وعلى كلّ صفحة
        pdf.Internals.Catalog.Elements.Remove("/Metadata");
        foreach (var page in pdf.Pages)
        {
            ((PdfDictionary)page).Elements.Remove("/Metadata");
        }
    }

    /// <summary>
    /// ضغط <b>بلا Ghostscript</b>. <c>Lossless</c> يضغط مجاري المحتوى فحسب؛
    /// المستويات الأخرى تعيد أيضاً ترميز صور JPEG/Flate بدقّة مخفّضة وجودة
    /// أقلّ عبر SkiaSharp. أيّ صورة تعذّر فكّها بسلامة تُترك كما هي —
    /// الملفّ يبقى قابلاً للفتح دائماً.
    /// </summary>
    /// <returns>عدد الصور التي أعيد ترميزها.</returns>
    public static int Compress(PdfDocument pdf, CompressionStrength level)
    {
        pdf.Options.CompressContentStreams = true;
        pdf.Options.NoCompression = false;
        pdf.Options.FlateEncodeMode = PdfFlateEncodeMode.BestCompression;
        // Lossless stops here, but the flate options above still apply to every level.
        if (level == CompressionStrength.Lossless)
        {
            return 0;
        }
        var quality = level == CompressionStrength.Strong ? 55 : 72;
        var maxEdge = level == CompressionStrength.Strong ? 1600 : 3000;
        var shrunk = 0;

        // Every indirect object is scanned, so image XObjects shared between pages are re-encoded
        // only once.
        foreach (var item in pdf.Internals.GetAllObjects())
        {
            if (item is not PdfDictionary dict || dict.Stream is null)
            {
                continue;
            }
            if (dict.Elements.GetName("/Subtype") != "/Image")
            {
                continue;
            }
            try
            {
                if (RecompressImage(dict, quality, maxEdge))
                {
                    shrunk++;
                }
            }
            catch (Exception ex) when (
                ex is InvalidDataException or ArgumentException or
                    NotSupportedException or InvalidOperationException)
            {
                // نتخطّى هذه الصورة فقط، لا نُفشل الضغط كلّه.
            }
        }

        return shrunk;
    }

    private static bool RecompressImage(PdfDictionary image, int quality, int maxEdge)
    {
        // الصور المقنّعة أو ذات Decode تُترك لئلّا نفقد معلومات.
        if (image.Elements.ContainsKey("/SMask") ||
            image.Elements.ContainsKey("/Mask") ||
            image.Elements.ContainsKey("/Decode"))
        {
            return false;
        }
        // Only 8-bit samples are handled; the Flate path copies bytes directly as channel values.
        if (image.Elements.GetInteger("/BitsPerComponent") != 8)
        {
            return false;
        }
        var colorSpace = image.Elements.GetName("/ColorSpace");
        var components = colorSpace switch
        {
            "/DeviceRGB" => 3,
            "/DeviceGray" => 1,
            _ => 0
        };
        if (components == 0)
        {
            return false;
        }
        var width = image.Elements.GetInteger("/Width");
        var height = image.Elements.GetInteger("/Height");
        // The 80 million pixel cap bounds the bitmap allocation and keeps width times height from
        // overflowing the int loop below.
        if (width <= 0 || height <= 0 || (long)width * height > Imaging.MaxPixels)
        {
            return false;
        }
        // مفرداً «Filter /DCTDecode» أو مصفوفة بعنصر واحد.
        var filterItem = image.Elements["/Filter"];
        var filterName = filterItem switch
        {
            PdfName name => name.Value,
            PdfArray { Elements: { Count: 1 } } array
                when array.Elements[0] is PdfName single
                    => single.Value,
            _ => null
        };
        var data = image.Stream.Value;
        SKBitmap? bitmap = null;
        try
        {
            if (filterName == "/DCTDecode")
            {
                bitmap = SKBitmap.Decode(data);
            }
            else if (filterName == "/FlateDecode" && !image.Elements.ContainsKey("/DecodeParms"))
            {
                var raw = image.Stream.UnfilteredValue;
                // Example: a 100 by 50 RGB image needs at least 15000 unfiltered bytes; shorter
                // data is left untouched.
                if (raw.Length < (long)width * height * components)
                {
                    return false;
                }
                bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Opaque));
                var span = bitmap.GetPixelSpan();
                var offset = 0;
                for (var i = 0; i < width * height; i++, offset += 4)
                {
                    span[offset] = raw[i * components];
                    // Gray samples are copied into all three channels, so the output is always
                    // written as DeviceRGB.
                    span[offset + 1] = components == 3 ? raw[i * components + 1] : raw[i * components];
                    span[offset + 2] = components == 3 ? raw[i * components + 2] : raw[i * components];
                    span[offset + 3] = 255;
                }
            }
            if (bitmap is null)
            {
                return false;
            }

            // خفض أعظم ضلع إلى الحدّ المطلوب
            var scale = Math.Min(1.0, (double)maxEdge / Math.Max(bitmap.Width, bitmap.Height));
            if (scale < 1.0)
            {
                var resized = Imaging.Resize(bitmap,
                    Math.Max(1, (int)(bitmap.Width * scale)),
                    Math.Max(1, (int)(bitmap.Height * scale)));
                // The original bitmap is released before replacing it; the finally block disposes
                // only the current one.
                bitmap.Dispose();
                bitmap = resized;
            }

            using var encoded = bitmap.Encode(SKEncodedImageFormat.Jpeg, quality);
            var jpeg = encoded.ToArray();
            // This compares against the stored encoded bytes, so a recompression is kept only if
            // it actually shrinks the stream.
            if (jpeg.Length >= data.Length)
            {
                // الترميز الجديد ليس أصغر — نتركها كما هي
                return false;
            }
            image.Stream.Value = jpeg;
            image.Elements["/Filter"] = new PdfName("/DCTDecode");
            image.Elements.Remove("/DecodeParms");
            image.Elements["/Width"] = new PdfInteger(bitmap.Width);
            image.Elements["/Height"] = new PdfInteger(bitmap.Height);
            // A grey JPEG that was not resized decodes and encodes with one channel.
            image.Elements["/ColorSpace"] = new PdfName(bitmap.ColorType == SKColorType.Gray8 ? "/DeviceGray" : "/DeviceRGB");
            // Filter, size and colour space are rewritten together because the stream is now a
            // plain JPEG at the new dimensions.
            image.Elements["/Length"] = new PdfInteger(jpeg.Length);
            return true;
        }
        finally
        {
            bitmap?.Dispose();
        }
    }
}
