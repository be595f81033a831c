/*
 * Runs image and image-PDF jobs through FileProcessor on small inputs from Inputs, then decodes
 * the outputs to check size, colours, page counts and note keys. Colours are sampled at the centre
 * of each quarter and compared within a tolerance by Near, because lossy codecs shift them;
 * lossless paths are compared exactly. Refused checks that a job raises ActionException with the
 * given key and leaves the input folder's file list unchanged. Several tests hand-build metadata
 * or PDF structures to check what the jobs strip or keep.
 */
using System.Buffers.Binary;
using System.Text;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace QuameRix.Tests;

/// <summary>Image and image-PDF file jobs, run through FileProcessor as the wheel runs them.</summary>
public class ImageJobTests
{
    /// <summary>
    /// Names for the four quarter colours, in the order Inputs draws them.
    /// </summary>
    static readonly SKColor Red = Inputs.Quarters[0], Lime = Inputs.Quarters[1], Blue = Inputs.Quarters[2], Yellow = Inputs.Quarters[3];

    /// <summary>
    /// The option pairs become the job's dictionary, and a repeated key would make ToDictionary
    /// throw.
    /// </summary>
    static Task<ActionResult> Run(string id, string[] inputs, params (string Key, string Value)[] options) =>
        new FileProcessor().RunAsync(id, inputs, new OutputNaming(), options.ToDictionary(o => o.Key, o => o.Value));

    static async Task<string> RunOne(string id, string input, params (string, string)[] options) =>
        Assert.Single((await Run(id, [input], options)).Outputs);

    /// <summary>The job is refused with the key and leaves no file behind.</summary>
    static async Task Refused(string key, string id, string input, params (string, string)[] options)
    {
        // The file list is taken before the run and compared after it, so any output written
        // before the refusal fails the test.
        var before = Directory.GetFiles(Path.GetDirectoryName(input)!);
        Assert.Equal(key, (await Assert.ThrowsAsync<ActionException>(() => Run(id, [input], options))).Key);
        Assert.Equal(before, Directory.GetFiles(Path.GetDirectoryName(input)!));
    }

    /// <summary>
    /// Every channel, alpha included, must lie within the tolerance; the default of 40 absorbs
    /// lossy shifts, and callers pass 2 where only rounding is expected.
    /// </summary>
    internal static void Near(SKColor expected, SKColor actual, int tolerance = 40) =>
        Assert.True(Math.Abs(expected.Red - actual.Red) <= tolerance && Math.Abs(expected.Green - actual.Green) <= tolerance
            && Math.Abs(expected.Blue - actual.Blue) <= tolerance && Math.Abs(expected.Alpha - actual.Alpha) <= tolerance,
            $"expected {expected}, got {actual}");

    /// <summary>The colour at the middle of each quarter, read top-left, top-right, bottom-left, bottom-right.</summary>
    internal static SKColor[] Quarters(SKBitmap b) =>
        [b.GetPixel(b.Width / 4, b.Height / 4), b.GetPixel(b.Width * 3 / 4, b.Height / 4),
         b.GetPixel(b.Width / 4, b.Height * 3 / 4), b.GetPixel(b.Width * 3 / 4, b.Height * 3 / 4)];

    [Theory]
    [InlineData("png", "jpg")]
    [InlineData("jpg", "png")]
    [InlineData("png", "webp")]
    [InlineData("jpg", "gif")]
    [InlineData("png", "bmp")]
    [InlineData("jpg", "ico")]
    [InlineData("png", "tiff")]
    public async Task Convert_image_keeps_size_and_colours(string from, string to)
    {
        using var dir = new TempDir();
        // The input is 40 by 30, so the output must keep that size and each quarter's colour
        // within Near's tolerance.
        var output = await RunOne("convert." + to, Inputs.Image(dir.File("a." + from)));
        Assert.Equal(dir.File($"a (converted).{to}"), output);
        using var image = Imaging.Load(output);
        Assert.Equal((40, 30), (image.Width, image.Height));
        foreach (var (expected, actual) in Inputs.Quarters.Zip(Quarters(image))) Near(expected, actual);
    }

    [Fact]
    public async Task Transparent_png_to_jpg_comes_out_on_white()
    {
        using var dir = new TempDir();
        // Alpha 0 makes every quarter fully transparent; jpg keeps no alpha, so each sample must
        // come out white within 2.
        using var image = SKBitmap.Decode(await RunOne("convert.jpg", Inputs.Image(dir.File("a.png"), alpha: 0)));
        Assert.All(Quarters(image), c => Near(SKColors.White, c, 2));
    }

    [Fact]
    public async Task Images_go_to_one_pdf_page_each()
    {
        using var dir = new TempDir();
        // Several images make one PDF, named after the first input with a combined suffix, with
        // one page per image in input order.
        var output = Assert.Single((await Run("convert.pdf", [Inputs.Image(dir.File("a.png")), Inputs.Image(dir.File("b.jpg"), 80, 20)])).Outputs);
        Assert.Equal(dir.File("a (combined).pdf"), output);
        using var pdf = PdfReader.Open(output, PdfDocumentOpenMode.Import);
        // A pixel is three quarters of a point.
        Assert.Equal([(30.0, 22.5), (60.0, 15.0)], pdf.Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(p => (p.Width.Point, p.Height.Point)));
    }

    [Theory]
    [InlineData("balanced")]
    [InlineData("strong")]
    [InlineData("lossless")]
    public async Task Compress_keeps_content_and_never_grows(string level)
    {
        using var dir = new TempDir();
        var jpg = Inputs.Image(dir.File("a.jpg"), 200, 150);
        // A 3100 by 200 image becomes a one-page PDF with an embedded picture, giving the
        // compressor a PDF image to shrink.
        var pdf = Assert.Single((await Run("convert.pdf", [Inputs.Image(dir.File("c.jpg"), 3100, 200)])).Outputs);
        string[] inputs = [jpg, Inputs.Image(dir.File("b.png"), 200, 150), pdf];
        // Outputs come back in input order, which the index checks below rely on.
        var result = await Run("compress", inputs, ("level", level));
        Assert.Equal("tool.compress.saved", result.NoteKey);
        long Length(string path) => new FileInfo(path).Length;
        // Lossless re-encodes no jpg; the png always shrinks; a pdf's images shrink unless lossless.
        Assert.True(Length(result.Outputs[0]) <= Length(jpg) && Length(result.Outputs[1]) < Length(inputs[1]));
        // Only the PDF check depends on the level: the file must shrink at balanced and strong,
        // but may stay the same size at lossless.
        Assert.True(level == "lossless" ? Length(result.Outputs[2]) <= Length(pdf) : Length(result.Outputs[2]) < Length(pdf));
        // Both images must keep their 200 by 150 size and their quarter colours after compression.
        for (var i = 0; i < 2; i++)
        {
            using var image = SKBitmap.Decode(result.Outputs[i]);
            Assert.Equal((200, 150), (image.Width, image.Height));
            foreach (var (expected, actual) in Inputs.Quarters.Zip(Quarters(image))) Near(expected, actual);
        }
        using var document = PdfReader.Open(result.Outputs[2], PdfDocumentOpenMode.Import);
        Assert.Equal(1, document.PageCount);
    }

    [Fact]
    public async Task Compress_keeps_a_grey_pdf_image_grey()
    {
        using var dir = new TempDir();
        using var grey = new SKBitmap(new SKImageInfo(300, 200, SKColorType.Gray8));
        // A fixed seed gives the same random grey noise on every run; noise at jpg quality 100
        // stores large, which leaves room to save.
        new Random(5).NextBytes(grey.GetPixelSpan());
        using (var document = new PdfSharp.Pdf.PdfDocument())
        {
            using var image = PdfSharp.Drawing.XImage.FromStream(new MemoryStream(grey.Encode(SKEncodedImageFormat.Jpeg, 100).ToArray()));
            using var graphics = PdfSharp.Drawing.XGraphics.FromPdfPage(document.AddPage());
            graphics.DrawImage(image, 0, 0, 300, 200);
            document.Save(dir.File("grey.pdf"));
        }
        var output = await RunOne("compress", dir.File("grey.pdf"), ("level", "balanced"));
        Assert.True(new FileInfo(output).Length < new FileInfo(dir.File("grey.pdf")).Length);
        using var pdf = PdfReader.Open(output, PdfDocumentOpenMode.Import);
        // The file must hold exactly one image object, and its colour space shows the grey picture
        // was not stored as colour.
        var stored = pdf.Internals.GetAllObjects().OfType<PdfSharp.Pdf.PdfDictionary>().Single(d => d.Elements.GetName("/Subtype") == "/Image");
        Assert.Equal("/DeviceGray", stored.Elements.GetName("/ColorSpace"));
    }

    [Fact]
    public async Task Quick_compress_notes_the_saving_or_no_gain()
    {
        using var dir = new TempDir();
        var jpg = Inputs.Image(dir.File("a.jpg"), 200, 150);
        // Quick compress takes no level option and names its copy with a compressed suffix.
        var result = await Run("quick-compress", [jpg]);
        var (before, after) = (new FileInfo(jpg).Length, new FileInfo(Assert.Single(result.Outputs)).Length);
        Assert.Equal(dir.File("a (compressed).jpg"), result.Outputs[0]);
        Assert.Equal("tool.compress.saved", result.NoteKey);
        // The note carries the saved size, formatted by WheelGeometry.Size, and the rounded
        // percentage; for 10000 bytes down to 7500 that percentage is 25.
        Assert.Equal([WheelGeometry.Size(before - after), $"{Math.Round(100.0 * (before - after) / before)}"], result.NoteArgs);
        // A bmp is not re-encoded, so nothing shrinks and its copy is the source.
        var bmp = dir.File("b.bmp");
        // The bmp is written by the program's own encoder from the decoded jpg, at quality 90.
        using (var bitmap = SKBitmap.Decode(jpg)) using (var stream = File.Create(bmp)) Imaging.Encode(bitmap, "bmp", 90, stream);
        result = await Run("quick-compress", [bmp]);
        // A bmp brings the noGain note with no arguments, and its output is a byte-for-byte copy.
        Assert.Equal(("tool.compress.noGain", null), (result.NoteKey, result.NoteArgs));
        Assert.Equal(File.ReadAllBytes(bmp), File.ReadAllBytes(result.Outputs[0]));
    }

    /// <summary>
    /// Row by row: 50% halves 40 by 30 to 20 by 15. long:512 sets the long side of 2000 by 1000 to
    /// 512, giving 512 by 256. Custom 4 is raised to the minimum of 16, so 40 by 30 becomes 16 by
    /// 12. Custom 99999 is lowered to 16000, so 16400 by 8 becomes 16000 by 8.
    /// </summary>
    [Theory]
    [InlineData(40, 30, "50%", null, 20, 15, "50pct")]
    [InlineData(2000, 1000, "long:512", null, 512, 256, "resized")]
    [InlineData(40, 30, "custom", "4", 16, 12, "resized")]
    [InlineData(16400, 8, "custom", "99999", 16000, 8, "resized")]
    public async Task Resize_by_percent_long_side_or_clamped_custom(int width, int height, string size, string? custom, int toWidth, int toHeight, string suffix)
    {
        using var dir = new TempDir();
        // The second option pair is only added for custom sizes.
        var options = custom is null ? new[] { ("size", size) } : [("size", size), ("custom", custom)];
        var output = await RunOne("resize", Inputs.Image(dir.File("a.png"), width, height), options);
        Assert.Equal(dir.File($"a ({suffix}).png"), output);
        using var image = SKBitmap.Decode(output);
        Assert.Equal((toWidth, toHeight), (image.Width, image.Height));
        Near(Red, image.GetPixel(0, 0));
    }

    [Fact]
    public void Resize_custom_shows_only_when_chosen_within_16_to_16000()
    {
        // The field's metadata matches the clamp in the resize rows: it is shown only when size is
        // custom and is limited to 16 through 16000.
        var custom = ActionRegistry.Find("resize").Fields!.Single(f => f.Id == "custom");
        Assert.Equal((("size", "custom"), 16.0, 16000.0), (custom.VisibleWhen, custom.Min, custom.Max));
    }

    [Fact]
    public async Task Crop_keeps_the_rect_and_refuses_without_one()
    {
        using var dir = new TempDir();
        var input = Inputs.Image(dir.File("a.png"));
        // The rect is x, y, width, height as fractions of the image, so this keeps the top-right
        // quarter: 20 by 15 pixels, all exactly lime.
        using var image = SKBitmap.Decode(await RunOne("crop", input, ("rect", "0.5,0,0.5,0.5")));
        Assert.Equal((20, 15), (image.Width, image.Height));
        Assert.All(Quarters(image), c => Assert.Equal(Lime, c));
        // Without a rect option the crop is refused with nothing-to-do.
        await Refused("nothing-to-do", "crop", input);
    }

    /// <summary>
    /// Each digit indexes Inputs.Quarters, and the string lists the new top-left, top-right,
    /// bottom-left and bottom-right. A clockwise turn, for example, brings blue from bottom-left to
    /// top-left, giving 2031.
    /// </summary>
    [Theory]
    [InlineData("cw", "2031", "rotated")]
    [InlineData("ccw", "1302", "rotated")]
    [InlineData("180", "3210", "rotated")]
    [InlineData("flipH", "1032", "flipped")]
    [InlineData("flipV", "2301", "flipped")]
    public async Task Rotate_image_moves_its_quarters(string turn, string quarters, string suffix)
    {
        using var dir = new TempDir();
        var output = await RunOne("rotate", Inputs.Image(dir.File("a.png")), ("turn", turn));
        Assert.Equal(dir.File($"a ({suffix}).png"), output);
        using var image = SKBitmap.Decode(output);
        // Quarter turns swap 40 by 30 to 30 by 40, while the half turn and the flips keep the
        // size.
        Assert.Equal(turn is "cw" or "ccw" ? (30, 40) : (40, 30), (image.Width, image.Height));
        Assert.Equal(quarters.Select(q => Inputs.Quarters[q - '0']), Quarters(image));
    }

    [Fact]
    public async Task Rotate_turns_pdf_pages_and_refuses_a_flip()
    {
        using var dir = new TempDir();
        var input = Inputs.Pdf(dir.File("a.pdf"), 2);
        // A counter-clockwise turn is stored as a /Rotate of 270 on each of the two pages.
        using var pdf = PdfReader.Open(await RunOne("rotate", input, ("turn", "ccw")), PdfDocumentOpenMode.Import);
        Assert.Equal([270, 270], pdf.Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(p => p.Rotate));
        // PDF pages cannot be flipped, so the job is refused with pdf-flip and writes nothing.
        await Refused("pdf-flip", "rotate", input, ("turn", "flipV"));
    }

    [Fact]
    public async Task Redact_blacks_out_or_pixelates_only_its_rects()
    {
        using var dir = new TempDir();
        var input = Inputs.Image(dir.File("a.png"));
        // An unreadable rect is dropped, the others kept.
        using (var black = SKBitmap.Decode(await RunOne("redact", input, ("rects", "0,0,0.5,0.5;x"), ("style", "black"))))
            Assert.Equal([SKColors.Black, Lime, Blue, Yellow], Quarters(black));
        // This rect runs from 10 to 30 across and from 7.5 to 22.5 down, so it overlaps all four
        // quarters.
        using var pixelated = SKBitmap.Decode(await RunOne("redact", input, ("rects", "0.25,0.25,0.5,0.5"), ("style", "pixelate")));
        // One block now spans what was red and blue; outside the rect nothing changed.
        Assert.Equal(pixelated.GetPixel(11, 8), pixelated.GetPixel(11, 21));
        Assert.NotEqual(Red, pixelated.GetPixel(11, 8));
        // These points lie outside the rect, one in each quarter, so they keep their original
        // colours exactly.
        Assert.Equal([Red, Lime, Blue, Yellow], new[] { (2, 2), (37, 2), (2, 27), (37, 27) }.Select(p => pixelated.GetPixel(p.Item1, p.Item2)));
        // When no rect can be read at all, the job is refused.
        await Refused("nothing-to-do", "redact", input, ("rects", "x"));
    }

    [Fact]
    public async Task Annotate_draws_its_shapes_and_refuses_none()
    {
        using var dir = new TempDir();
        var input = Inputs.Image(dir.File("a.png"));
        // One black rect outline from 0.1 to 0.9 of each side, with a stroke width of 0.1.
        var shapes = Annotation.ToJson([new Annotation("rect", [[0.1, 0.1], [0.9, 0.9]], "#000000", 0.1)]);
        var output = await RunOne("annotate", input, ("shapes", shapes));
        Assert.Equal(dir.File("a (marked).png"), output);
        using var image = SKBitmap.Decode(output);
        // Pixel (4, 15) sits on the left edge, at 0.1 of 40 pixels, so it is black.
        Assert.Equal(SKColors.Black, image.GetPixel(4, 15));
        // Pixel (10, 8) is inside the rect but off the stroke, which shows the rect is outlined,
        // not filled.
        Assert.Equal(Red, image.GetPixel(10, 8));
        await Refused("nothing-to-do", "annotate", input, ("shapes", "[]"));
    }

    [Fact]
    public async Task Background_fills_a_transparent_png_with_padding()
    {
        using var dir = new TempDir();
        // Because the input is fully transparent, every pixel of the result shows the background
        // colour.
        var output = await RunOne("background", Inputs.Image(dir.File("a.png"), alpha: 0), ("color", "#2B5BD7"), ("padding", "10"));
        using var image = SKBitmap.Decode(output);
        // Padding is 10% of the long side on every edge.
        Assert.Equal((48, 38), (image.Width, image.Height));
        // The corner pixel lies in the padding and the quarter samples lie in the filled image;
        // both must match the colour exactly.
        Assert.All(Quarters(image).Append(image.GetPixel(0, 0)), c => Assert.Equal(new SKColor(0x2B, 0x5B, 0xD7), c));
    }

    [Fact]
    public async Task Mono_turns_each_colour_to_its_own_grey()
    {
        using var dir = new TempDir();
        using var image = SKBitmap.Decode(await RunOne("mono", Inputs.Image(dir.File("a.png"))));
        var greys = Quarters(image);
        // Equal red, green and blue on each sample shows the output is grey.
        Assert.All(greys, c => Assert.True(c.Red == c.Green && c.Green == c.Blue, c.ToString()));
        // By luma: blue, red, lime, yellow.
        Assert.True(greys[2].Red < greys[0].Red && greys[0].Red < greys[1].Red && greys[1].Red < greys[3].Red, string.Join(" ", greys));
    }

    [Fact]
    public async Task Watermark_writes_its_text_and_refuses_an_empty_one()
    {
        using var dir = new TempDir();
        var input = Inputs.Image(dir.File("a.png"), 200, 150);
        using var source = SKBitmap.Decode(input);
        using var image = SKBitmap.Decode(await RunOne("watermark", input, ("text", "QuameRix"), ("position", "center")));
        // Counts the pixels that differ from the source across the whole 200 by 150 image.
        var changed = Enumerable.Range(0, 200 * 150).Count(i => image.GetPixel(i % 200, i / 200) != source.GetPixel(i % 200, i / 200));
        // At least 50 changed pixels shows text was drawn, and at most a quarter of the 30000
        // shows it did not cover the image.
        Assert.InRange(changed, 50, 200 * 150 / 4);
        // The corner, away from the centred text, stays red.
        Assert.Equal(Red, image.GetPixel(0, 0));
        await Refused("nothing-to-do", "watermark", input, ("text", "  "));
    }

    [Fact]
    public async Task Metadata_goes_while_pixels_and_pages_stay()
    {
        using var dir = new TempDir();
        // The same marker goes into each format's metadata, so one byte search covers all four
        // files.
        var secret = "SecretCam"u8.ToArray();
        byte[] Be(int v) { var b = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, v); return b; }
        byte[] Le(int v) { var b = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); return b; }
        // The chunk checksum PNG requires, computed bit by bit over a chunk's type and data.
        uint Crc(byte[] data)
        {
            var c = ~0u;
            foreach (var x in data)
            {
                c ^= x;
                for (var k = 0; k < 8; k++) c = c >> 1 ^ (0xEDB88320u & 0u - (c & 1));
            }
            return ~c;
        }
        void Insert(string path, int at, byte[] chunk) { var b = File.ReadAllBytes(path).ToList(); b.InsertRange(at, chunk); File.WriteAllBytes(path, [.. b]); }
        // jpg: an EXIF APP1 after SOI; png: a tEXt chunk after IHDR.
        var jpg = Inputs.Image(dir.File("a.jpg"));
        byte[] exif = [.. "Exif\0\0II*\0"u8, 8, 0, 0, 0, 0, 0, 0, 0, 0, 0, .. secret];
        // The chunk goes just after the two-byte SOI marker. The APP1 length counts its own two
        // bytes plus the payload, 31 here, which fits in the low byte.
        Insert(jpg, 2, [0xFF, 0xE1, 0, (byte)(exif.Length + 2), .. exif]);
        var png = Inputs.Image(dir.File("b.png"));
        byte[] text = [.. "tEXtComment\0"u8, .. secret];
        // Offset 33 is just past the 8-byte signature and the 25-byte IHDR chunk. The length field
        // counts data only, hence minus the 4 type bytes held in text.
        Insert(png, 33, [.. Be(text.Length - 4), .. text, .. Be((int)Crc(text))]);
        // webp: the extended form, a VP8X header announcing EXIF, then the image and an EXIF chunk.
        var webp = Inputs.Image(dir.File("c.webp"));
        var plain = File.ReadAllBytes(webp);
        // plain[12..] drops the encoded file's RIFF header and keeps its image chunk, and the
        // final zero pads the 9-byte EXIF payload to the even length RIFF chunks need.
        byte[] body = [.. "WEBPVP8X"u8, 10, 0, 0, 0, 8, 0, 0, 0, 39, 0, 0, 29, 0, 0, .. plain[12..], .. "EXIF"u8, .. Le(secret.Length), .. secret, 0];
        // The RIFF size field counts everything after it, which is the body.
        File.WriteAllBytes(webp, [.. "RIFF"u8, .. Le(body.Length), .. body]);
        var pdf = Inputs.Pdf(dir.File("d.pdf"), 2, "SecretCam");
        string[] inputs = [jpg, png, webp, pdf];
        // Latin-1 maps each byte to one character, so this is a plain byte search; here it
        // confirms that every input carries the marker.
        Assert.All(inputs, input => Assert.Contains("SecretCam", Encoding.Latin1.GetString(File.ReadAllBytes(input))));

        var result = await Run("metadata", inputs);
        Assert.Equal("tool.stripMetadata.done", result.NoteKey);
        Assert.All(result.Outputs, output => Assert.DoesNotContain("SecretCam", Encoding.Latin1.GetString(File.ReadAllBytes(output))));
        for (var i = 0; i < 3; i++)
        {
            using var before = SKBitmap.Decode(inputs[i]);
            using var after = SKBitmap.Decode(result.Outputs[i]);
            // Pixels must match exactly, not just within tolerance.
            Assert.Equal(before.Pixels, after.Pixels);
        }
        using var document = PdfReader.Open(result.Outputs[3], PdfDocumentOpenMode.Import);
        // The PDF keeps both pages while its title is emptied.
        Assert.Equal((2, ""), (document.PageCount, document.Info.Title));
    }

    [Fact]
    public async Task Gif_plays_every_image_with_its_delay_and_loops()
    {
        using var dir = new TempDir();
        string[] inputs = [Inputs.Image(dir.File("a.png")), Inputs.Image(dir.File("b.jpg")), Inputs.Image(dir.File("c.png"), 60, 20)];
        // A delay of 0.2 seconds is stored as 200 milliseconds per frame.
        var output = Assert.Single((await Run("gif", inputs, ("delay", "0.2"))).Outputs);
        Assert.Equal(dir.File("a (animated).gif"), output);
        using var codec = SKCodec.Create(output);
        // There are three frames, one per input, and a repetition count of -1, which SkiaSharp
        // reports for a GIF that loops forever.
        Assert.Equal((3, -1), (codec.FrameCount, codec.RepetitionCount));
        Assert.All(codec.FrameInfo, frame => Assert.Equal(200, frame.Duration));
        // The screen holds the widest and the tallest image.
        Assert.Equal(new SKSizeI(60, 30), codec.Info.Size);
    }
}
