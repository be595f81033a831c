using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace QuameRix.Tests;

public class DocumentJobTests
{
    /// <summary>
    /// Each of these must appear in every converted output, whatever the pair of formats.
    /// </summary>
    static readonly string[] Words = ["Title", "Plain words and strong words.", "first item", "second item"];

    /// <summary>The same small document in each source format: a heading, a paragraph with a bold
    /// word and a two-item list (plain text and RTF carry only what they can).</summary>
    static string WriteSource(TempDir dir, string format)
    {
        var path = dir.File("sample." + format);
        var text = format switch
        {
            "txt" => "Title\n\nPlain words and strong words.\n\nfirst item\n\nsecond item\n",
            "md" => "# Title\n\nPlain words and **strong** words.\n\n- first item\n- second item\n",
            "html" => "<html><body><h1>Title</h1><p>Plain words and <b>strong</b> words.</p><ul><li>first item</li><li>second item</li></ul></body></html>",
            "rtf" => @"{\rtf1\ansi{\fonttbl{\f0 Arial;}}\b Title\b0\par Plain words and \b strong\b0  words.\par first item\par second item\par}",
            _ => null,
        };
        if (text is not null) File.WriteAllText(path, text);
        else
        {
            // DOCX has no text form here, so the program's own writer builds it from the Markdown
            // version.
            using var stream = File.Create(path);
            Documents.Write(new DocModel("sample", [.. Documents.ReadMarkdown(
                "# Title\n\nPlain words and **strong** words.\n\n- first item\n- second item\n")]), format, stream);
        }
        return path;
    }

    /// <summary>The visible text of a document, whitespace collapsed: PdfPig for a PDF, the
    /// program's own reader for the rest.</summary>
    static string TextOf(string path)
    {
        string text;
        if (path.EndsWith(".pdf"))
        {
            using var pdf = UglyToad.PdfPig.PdfDocument.Open(path);
            text = string.Join(" ", pdf.GetPages().Select(p =>
                UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(p)));
        }
        else text = string.Join(" ", Documents.Read(path).Blocks.Select(b => b.Text));
        // NFKC reads the "ﬁ" ligature that text shaping puts in the PDF as "fi".
        return Regex.Replace(text.Normalize(System.Text.NormalizationForm.FormKC), @"\s+", " ");
    }

    static Task<ActionResult> Run(string id, params string[] inputs) =>
        new FileProcessor().RunAsync(id, inputs, new OutputNaming());

    public static TheoryData<string, string> Pairs()
    {
        var data = new TheoryData<string, string>();
        foreach (var source in new[] { "txt", "md", "html", "rtf", "docx" })
            foreach (var target in new[] { "txt", "md", "html", "rtf", "docx", "pdf" })
                if (source != target) data.Add(source, target);
        return data;
    }

    [Theory]
    [MemberData(nameof(Pairs))]
    public async Task Convert_document_keeps_its_text(string source, string target)
    {
        using var dir = new TempDir();
        var result = await Run("convert." + target, WriteSource(dir, source));
        var output = Assert.Single(result.Outputs);
        // The output goes beside the source with " (converted)" added to its name.
        Assert.Equal($"sample (converted).{target}", Path.GetFileName(output));
        var text = TextOf(output);
        Assert.All(Words, word => Assert.Contains(word, text));
    }

    [Fact]
    public async Task Docx_written_and_read_back_keeps_headings_lists_and_bold()
    {
        using var dir = new TempDir();
        // One bulleted and one numbered item, so Ordered must be kept per item.
        File.WriteAllText(dir.File("list.md"), "# Title\n\nPlain words and **strong** words.\n\n- first item\n1. second item\n");
        var output = Assert.Single((await Run("convert.docx", dir.File("list.md"))).Outputs);
        var blocks = Documents.Read(output).Blocks;
        Assert.Equal([BlockKind.Heading, BlockKind.Paragraph, BlockKind.ListItem, BlockKind.ListItem], blocks.Select(b => b.Kind));
        Assert.Equal(("Title", 1), (blocks[0].Text, blocks[0].Level));
        // Bold splits the paragraph into three runs; the spaces stay in the plain runs around it.
        Assert.Equal(["Plain words and ", "strong", " words."], blocks[1].Runs.Select(r => r.Text));
        Assert.Equal([false, true, false], blocks[1].Runs.Select(r => r.Bold));
        Assert.Equal([("first item", false), ("second item", true)], blocks.Skip(2).Select(b => (b.Text, b.Ordered)));
    }

    [Fact]
    public async Task Convert_refuses_an_empty_document()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("blank.md"), "\n   \n");
        var refused = await Assert.ThrowsAsync<ActionException>(() => Run("convert.html", dir.File("blank.md")));
        Assert.Equal("doc-empty", refused.Key);
        // A refused conversion leaves nothing beside the source.
        Assert.Equal(["blank.md"], Directory.GetFiles(dir.Path).Select(Path.GetFileName));
    }

    [Fact]
    public void Readers_keep_inline_nested_and_linked_text_in_place()
    {
        using var dir = new TempDir();
        // A link in a div becomes a paragraph. The nested ordered item is its own block, and
        // "outer" holds only its own text.
        File.WriteAllText(dir.File("page.html"), "<body><div><a href=\"/\">Home</a></div><ul><li>outer<ol><li>inner</li></ol></li></ul></body>");
        Assert.Equal([(BlockKind.Paragraph, "Home", false), (BlockKind.ListItem, "outer", false), (BlockKind.ListItem, "inner", true)],
            Documents.Read(dir.File("page.html")).Blocks.Select(b => (b.Kind, b.Text, b.Ordered)));

        // A hyperlink in mid-sentence stays where it stands.
        using (var word = WordprocessingDocument.Create(dir.File("note.docx"), DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            word.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(
                new Run(new Text("Read ") { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }),
                new Hyperlink(new Run(new Text("this"))),
                new Run(new Text(" now.") { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }))));
        Assert.Equal("Read this now.", Assert.Single(Documents.Read(dir.File("note.docx")).Blocks).Text);
    }

    /// <summary>PDFsharp draws text only through a font resolver on Linux; this one serves
    /// DejaVu Sans, which CI installs, for every face.</summary>
    sealed class DejaVuResolver : IFontResolver
    {
        /// <summary>
        /// Every family and style maps to one face, so bold or italic requests get regular glyphs.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) => new("DejaVuSans");
        public byte[] GetFont(string faceName) => File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
    }

    /// <summary>A PDF with one line of text on each page, written with PDFsharp.</summary>
    static string WriteTextPdf(string path, params string[] lines)
    {
        // Set only when no resolver is set yet, so tests sharing this static setting don't replace
        // it.
        GlobalFontSettings.FontResolver ??= new DejaVuResolver();
        using var document = new PdfDocument();
        var font = new XFont("DejaVu Sans", 14);
        foreach (var line in lines)
        {
            using var graphics = XGraphics.FromPdfPage(document.AddPage());
            // At 50, 100 points from the page's top left, one line per page.
            graphics.DrawString(line, font, XBrushes.Black, 50, 100);
        }
        document.Save(path);
        return path;
    }

    [Fact]
    public async Task Pdf_text_goes_to_txt_md_html_and_docx()
    {
        using var dir = new TempDir();
        var pdf = WriteTextPdf(dir.File("letter.pdf"), "Hello from page one", "Goodbye from page two");
        foreach (var target in new[] { "txt", "md", "html", "docx" })
        {
            var output = Assert.Single((await Run("convert." + target, pdf)).Outputs);
            Assert.Equal($"letter (converted).{target}", Path.GetFileName(output));
            // The two pages come out as one line joined by a space.
            Assert.Equal("Hello from page one Goodbye from page two", TextOf(output).Trim());
        }
    }
}
