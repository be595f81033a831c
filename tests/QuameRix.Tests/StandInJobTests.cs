/*
 * Builds real PDFs and PNGs with SkiaSharp in a temporary folder and runs FileProcessor's
 * conversion, OCR and cutout jobs on them, using PopplerPdfRasterizer, TesseractOcrEngine and a
 * small ONNX model assembled byte by byte. Pdf and Png both draw through Draw, which paints black
 * 48-point text on white; Pdf passes EndPage as the callback so each page is closed once drawn.
 * Each test instance owns the folder, which Dispose deletes with everything in it. The cutout test
 * writes its model file outside that folder, under the application's Models directory, so Dispose
 * does not remove it.
 */
using System.Text;
using QuameRix.Stubs;
using SkiaSharp;

namespace QuameRix.Tests;

/// <summary>The jobs that need Windows.Data.Pdf, Windows OCR or the cutout model, run over their stand-ins.</summary>
public sealed class StandInJobTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder and file names
    /// never collide across tests.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("quamerix-standin-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Because this helper is named File, it hides System.IO.File inside the class, which is why
    /// the file calls below spell out System.IO.File.
    /// </summary>
    private string File(string name) => Path.Combine(folder, name);

    /// <summary>Black text on white, one PDF page per text.</summary>
    private string Pdf(string name, params string[] pages)
    {
        // The usings dispose the document before the stream, so the PDF is finished while the
        // stream is still open; each page is 480 by 120 points.
        using (var stream = System.IO.File.Create(File(name)))
        using (var document = SKDocument.CreatePdf(stream))
            foreach (var text in pages)
                Draw(document.BeginPage(480, 120), text, () => document.EndPage());
        return File(name);
    }

    private string Png(string name, string text)
    {
        using var bitmap = new SKBitmap(720, 180);
        // The canvas is disposed before encoding so the drawing is in the bitmap; the empty
        // callback is there because a bitmap has no page to end.
        using (var canvas = new SKCanvas(bitmap)) Draw(canvas, text, () => { });
        using (var stream = System.IO.File.Create(File(name))) bitmap.Encode(stream, SKEncodedImageFormat.Png, 100);
        return File(name);
    }

    private static void Draw(SKCanvas canvas, string text, Action done)
    {
        canvas.Clear(SKColors.White);
        using var font = new SKFont(SKTypeface.FromFamilyName("DejaVu Sans"), 48);
        using var paint = new SKPaint { Color = SKColors.Black };
        // With the baseline at y 80 and 48-point text, the glyphs stay inside both the 120-point
        // page and the 180-pixel image.
        canvas.DrawText(text, 24, 80, font, paint);
        done();
    }

    [Fact]
    public async Task PdfToImagesGivesOneNumberedImagePerPage()
    {
        var pdf = Pdf("two.pdf", "ONE", "TWO");

        // Output names take the input's base name plus a page suffix, as the expected list shows:
        // two.pdf becomes "two (page 1).png" and "two (page 2).png", in page order.
        var result = await new FileProcessor(null, new PopplerPdfRasterizer()).RunAsync("convert.png", [pdf], new OutputNaming());

        Assert.Equal([File("two (page 1).png"), File("two (page 2).png")], result.Outputs);
        foreach (var page in result.Outputs)
        {
            using var bitmap = SKBitmap.Decode(page);
            // 480×120 pt at 150 dpi.
            Assert.Equal((1000, 250), (bitmap.Width, bitmap.Height));
        }
    }

    [Fact]
    public async Task OcrReadsTheTextOfAnImageAndOfAPdfPage()
    {
        // One processor serves both runs; the PDF page goes through the rasterizer before OCR
        // reads it.
        var processor = new FileProcessor(null, new PopplerPdfRasterizer(), new TesseractOcrEngine());
        var image = Png("note.png", "HELLO WORLD");
        var pdf = Pdf("page.pdf", "QUICK FOX");

        var written = await processor.RunAsync("ocr", [image, pdf], new OutputNaming());
        var copied = await processor.RunAsync("copy-text", [image], new OutputNaming());

        Assert.Equal([File("note (text).txt"), File("page (text).txt")], written.Outputs);
        // The image's text file starts with a UTF-8 byte order mark; ReadAllText on the next line
        // drops any such mark, so that check holds either way.
        Assert.Equal([.. "\uFEFFHELLO WORLD"u8], System.IO.File.ReadAllBytes(written.Outputs[0]));
        Assert.Equal("QUICK FOX", System.IO.File.ReadAllText(written.Outputs[1]));
        // copy-text writes no file and instead hands the recognised text back in the result,
        // together with a note key.
        Assert.Empty(copied.Outputs);
        Assert.Equal(("tool.copyText.done", "HELLO WORLD"), (copied.NoteKey, copied.Text));
        Assert.Equal(["11"], copied.NoteArgs!);
    }

    [Fact]
    public async Task CutoutKeepsTheSubjectAndFindsNoneInAFlatImage()
    {
        // Written before BackgroundRemoval first loads its session, which it keeps for the process.
        var models = Path.Combine(AppContext.BaseDirectory, "Models");
        Directory.CreateDirectory(models);
        System.IO.File.WriteAllBytes(Path.Combine(models, "u2netp.onnx"), BrightnessModel());
        var subject = File("subject.png");
        var flat = File("flat.png");
        // One bitmap serves both images: it is encoded gray to flat.png first, then repainted
        // black with a white square from 50 to 150 on both axes for subject.png.
        using (var bitmap = new SKBitmap(200, 200))
        {
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.Gray);
                // Encoding here, before the second Clear, is what keeps flat.png uniformly gray.
                System.IO.File.WriteAllBytes(flat, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
                canvas.Clear(SKColors.Black);
                using var white = new SKPaint { Color = SKColors.White };
                canvas.DrawRect(50, 50, 100, 100, white);
            }
            System.IO.File.WriteAllBytes(subject, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }

        var result = await new FileProcessor().RunAsync("cutout", [subject], new OutputNaming());
        // Every pixel of the gray image has the same channel mean, so the model finds no subject
        // and the job throws instead of writing an output.
        var none = await Assert.ThrowsAsync<ActionException>(() => new FileProcessor().RunAsync("cutout", [flat], new OutputNaming()));

        var output = Assert.Single(result.Outputs);
        Assert.EndsWith("subject (cutout).png", output);
        using var cutout = SKBitmap.Decode(output);
        // Pixel (10, 10) lies in the black border, where the mean is 0, so it becomes fully
        // transparent; (100, 100) is inside the white square and keeps its colour.
        Assert.Equal((byte)0, cutout.GetPixel(10, 10).Alpha);
        Assert.Equal(SKColors.White, cutout.GetPixel(100, 100));
        Assert.Equal("tool.removeBackground.none", none.Key);
    }

    /// <summary>
    /// An ONNX model with u2netp's shapes (1×3×320×320 in, 1×1×320×320 out) whose mask is the mean
    /// of the three channels: bright is subject, and an even image has none. Protobuf, by hand.
    /// </summary>
    private static byte[] BrightnessModel()
    {
        // Encodes an unsigned integer as a protobuf varint, seven bits per byte with the low bits
        // first and the high bit set on every byte but the last: 300 becomes 0xAC 0x02.
        static byte[] Varint(ulong v)
        {
            var bytes = new List<byte>();
            for (; v >= 0x80; v >>= 7) bytes.Add((byte)(v | 0x80));
            bytes.Add((byte)v);
            return [.. bytes];
        }
        // The field key is the field number shifted left three bits with wire type 0, followed by
        // the value as a varint.
        static byte[] Number(int field, long value) => [.. Varint((ulong)field << 3), .. Varint((ulong)value)];
        // Wire type 2 is written as the key, then the total byte length of the parts, then the
        // parts joined together, so nested messages are built from the inside out.
        static byte[] Nested(int field, params byte[][] parts) =>
            [.. Varint((ulong)field << 3 | 2), .. Varint((ulong)parts.Sum(p => p.Length)), .. parts.SelectMany(p => p)];
        static byte[] Text(int field, string text) => Nested(field, Encoding.UTF8.GetBytes(text));
        // ValueInfoProto: name, type.tensor_type { elem_type FLOAT, shape { dim { dim_value } } }.
        static byte[] Tensor(int field, string name, params long[] dims) => Nested(field, Text(1, name),
            Nested(2, Nested(1, Number(1, 1), Nested(2, [.. dims.Select(d => Nested(1, Number(1, d)))]))));
        // ModelProto: ir_version 7, opset 13, graph { node ReduceMean(axes [1]), inputs, outputs }.
        return [.. Number(1, 7), .. Nested(8, Number(2, 13)), .. Nested(7,
            Nested(1, Text(1, "x"), Text(2, "y"), Text(4, "ReduceMean"), Nested(5, Text(1, "axes"), Number(8, 1), Number(20, 7))),
            Text(2, "mask"), Tensor(11, "x", 1, 3, 320, 320), Tensor(12, "y", 1, 1, 320, 320))];
    }
}
