/*
 * Converts documents between formats through one shared model. Read chooses a reader by normalized
 * file extension. Each reader turns the file into a list of Block values made of TextRun pieces
 * that carry bold and italic flags, and Read wraps them in a DocModel titled with the file name.
 * Write goes the other way: it chooses a writer by format name and writes the model to a stream as
 * txt, md, html, rtf, docx or pdf. List numbers are not stored in blocks; every writer recounts
 * consecutive ListItem blocks, restarting after any other block, and passes that count to Prefix.
 */
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SkiaSharp;
using Word = DocumentFormat.OpenXml.Wordprocessing;

namespace QuameRix.Core;

/// <summary>Document readers and writers (txt, md, html, rtf, docx, odt, pdf).</summary>
public static partial class Documents
{
    /// <summary>
    /// Input extensions, with their leading dot. Read matches them after Normalize, so .htm and
    /// .markdown reach the html and md readers.
    /// </summary>
    public static readonly string[] Inputs = { ".txt", ".md", ".markdown", ".html", ".htm", ".rtf", ".docx", ".odt" };
    /// <summary>
    /// Format names accepted by Write, without a dot. Write compares the string exactly, so callers
    /// must pass these lower-case names.
    /// </summary>
    public static readonly string[] Outputs = { "pdf", "docx", "txt", "html", "md", "rtf" };

    /// <summary>
    /// Decides direction from the first strong character. Scanning left to right, a character in
    /// either tested range returns true, while any other letter returns false first. Digits, spaces
    /// and punctuation are passed over, so "12, x" is judged by the first letter after them. An
    /// empty or letter-free string returns false.
    /// </summary>
    public static bool IsRtl(string text)
    {
        foreach (var c in text)
        {
            if (c is >= '\ufb1d' and <= '\ufefc' or >= '\u0590' and <= '\u08ff') return true;
            if (char.IsLetter(c)) return false;
        }
        return false;
    }

    /// <summary>
    /// Strips any leading dots and lower-cases the rest, then folds the two alias spellings: ".HTM"
    /// gives "html" and ".Markdown" gives "md". Any other value passes through unchanged, including
    /// an empty extension.
    /// </summary>
    public static string Normalize(string extension) =>
            extension.TrimStart('.').ToLowerInvariant() switch
    {
        "htm" => "html",
        "markdown" => "md",
        var other => other
    };

    /// <summary>
    /// The title is the file name without its last extension, so "Report.v2.txt" gives the title
    /// "Report.v2" and the txt reader.
    /// </summary>
    public static DocModel Read(string path)
    {
        var title = Path.GetFileNameWithoutExtension(path);
        var ext = Normalize(Path.GetExtension(path));

        // Text formats go through DecodeText to detect their encoding. RTF is read as Latin-1 so
        // each byte becomes one char of the same value, which ReadRtf relies on when it collects
        // high bytes for its own code page. Binary formats are opened by path. Any other
        // extension, including none, throws.
        var blocks = ext switch
        {
            "txt" => ReadText(DecodeText(File.ReadAllBytes(path))),
            "md" => ReadMarkdown(DecodeText(File.ReadAllBytes(path))),
            "html" => ReadHtml(DecodeText(File.ReadAllBytes(path))),
            "rtf" => ReadRtf(File.ReadAllText(path, Encoding.Latin1)),
            "docx" => ReadDocx(path),
            "odt" => ReadOdt(path),
            "pdf" => ReadPdf(path),
            _ => throw new ArgumentException($"Unsupported document {ext}")
        };
        // Every reader returns a list, possibly empty, so blocks is never null here.
        return new DocModel(title, blocks);
    }

    /// <summary>Text files arrive with BOMs, as UTF-8 or in legacy code pages (CP1256,
    /// Latin-1) — never assume one.</summary>
    public static string DecodeText(byte[] bytes)
    {
        // A little-endian UTF-16 byte order mark is checked first, and its two bytes are skipped
        // before the rest is decoded; the big-endian mark below is handled the same way.
        if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
            return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF)
            return Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
        // Anything else is tried as strict UTF-8. The second constructor argument makes invalid
        // sequences throw instead of becoming replacement characters, and that throw is what sends
        // legacy files to the fallback. A UTF-8 byte order mark decodes to U+FEFF and is trimmed
        // off.
        try
        {
            return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            // Code pages beyond the built-in encodings need this provider registered before
            // GetEncoding(1256) can succeed.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Counts the bytes that fall in the two tested ranges. If they are more than a quarter
            // of the file, the text is decoded with code page 1256, otherwise as Latin-1. With 100
            // bytes, 30 in range gives 30 > 25 and so 1256; 25 in range fails and gives Latin-1.
            // Integer division means a 3-byte input needs only one byte in range (1 > 0).
            bool arabic = bytes.Count(b => b is >= 0xE1 and <= 0xED or >= 0xC1 and <= 0xDA) > bytes.Length / 4;
            return (arabic ? Encoding.GetEncoding(1256) : Encoding.Latin1).GetString(bytes);
        }
    }

    /// <summary>
    /// Splits plain text into paragraphs at blank lines. Line endings are unified to \n first, then
    /// any two newlines with only whitespace between them separate paragraphs. Newlines inside a
    /// paragraph are kept, and whitespace-only pieces are dropped. Example: "a\r\nb\r\n\r\n  \r\nc"
    /// gives two single-run paragraphs, "a\nb" and "c".
    /// </summary>
    public static IReadOnlyList<Block> ReadText(string text) =>
            Regex.Split(text.Replace("\r\n", "\n").Replace('\r', '\n'), @"\n\s*\n")
            .Select(p => p.Trim('\n')).Where(p => p.Trim().Length > 0)
            .Select(p => new Block(BlockKind.Paragraph, new[] { new TextRun(p) }))
            .ToArray();

    /// <summary>
    /// Group 1 is one to six hashes, and its length is the level. Group 2 is the text, matched
    /// lazily so that an optional closing run of hashes (group 3) and trailing spaces stay out. "##
    /// Intro ##" gives level 2 and text "Intro". Seven hashes do not match, so that line falls
    /// through to a paragraph.
    /// </summary>
    [GeneratedRegex("^(#{1,6})\\s+(.*?)(\\s+#+)?\\s*$")] private static partial Regex MdHeading();
    /// <summary>
    /// Bullet items start with -, * or +, and numbered items with digits followed by . or ). Group
    /// 1 is the marker and group 2 the item text. Leading indentation is allowed but not recorded,
    /// so nested items come out at the same level.
    /// </summary>
    [GeneratedRegex(@"^\s*([-*+]|\d+[.)])\s+(.*)$")] private static partial Regex MdList();
    /// <summary>
    /// Alternatives in order: bold with ** or __ (groups 1, 2), italic with * or _ (groups 3, 4), a
    /// code span (group 5), then a link or image with label in group 6 and target in group 7. Bold
    /// comes first so that "**x**" is not read as italic.
    /// </summary>
    [GeneratedRegex(@"\*\*(.+?)\*\*|__(.+?)__|\*(.+?)\*|_(.+?)_|`(.+?)`|!?\[(.*?)\]\((.*?)\)")]
    private static partial Regex MdInline();

    /// <summary>
    /// Reads Markdown line by line. Ordinary lines collect in paragraph and are joined with single
    /// spaces when a blank line or a block-level line calls Flush, so a hard-wrapped paragraph
    /// becomes one block. Fences, headings, list items, quotes and thematic breaks each flush
    /// first, so pending paragraph text keeps its place before them.
    /// </summary>
    public static IReadOnlyList<Block> ReadMarkdown(string text)
    {
        var blocks = new List<Block>();
        var paragraph = new List<string>();
        // Turns the pending lines into one paragraph with inline formatting and empties the list.
        // With no pending lines it does nothing, so the many calls below cost nothing extra.
        void Flush()
        {
            if (paragraph.Count > 0) { blocks.Add(new Block(BlockKind.Paragraph, Inline(string.Join(" ", paragraph)))); paragraph.Clear(); }
        }

        var lines = text.Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            // An opening fence starts a code block. The inner loop advances the shared index i
            // through the body and stops on the closing fence, which the outer loop's i++ then
            // steps over. Without a closing fence, everything to the end becomes code. Text after
            // the opening backticks, such as a language name, is dropped, and code lines keep
            // their indentation.
            if (line.TrimStart().StartsWith("```"))
            {
                Flush();
                var code = new List<string>();
                for (i++; i < lines.Length && !lines[i].TrimStart().StartsWith("```"); i++) code.Add(lines[i]);
                blocks.Add(new Block(BlockKind.Code, new[] { new TextRun(string.Join("\n", code)) }));
                continue;
            }

            if (line.Trim().Length == 0) { Flush(); continue; }

            // The tests run in this order and the first match wins: heading, list item, quote,
            // thematic break.
            if (MdHeading().Match(line) is { Success: true } h)
            { Flush(); blocks.Add(new Block(BlockKind.Heading, Inline(h.Groups[2].Value), h.Groups[1].Length)); continue; }
            // The level is always 0. The item is ordered when its marker starts with a digit, so
            // "3) x" is ordered and "- x" is not. The number itself is not kept; writers renumber
            // from their running count.
            if (MdList().Match(line) is { Success: true } l)
            { Flush(); blocks.Add(new Block(BlockKind.ListItem, Inline(l.Groups[2].Value), 0, char.IsDigit(l.Groups[1].Value[0]))); continue; }
            // Only the first > is removed, so "> > x" becomes a quote with text "> x". Each quoted
            // line becomes its own Quote block.
            if (line.TrimStart().StartsWith('>'))
            { Flush(); blocks.Add(new Block(BlockKind.Quote, Inline(line.TrimStart()[1..].Trim()))); continue; }
            // A line of three or more -, * or _ only ends the paragraph; no block is produced for
            // it.
            if (Regex.IsMatch(line.Trim(), @"^(-{3,}|\*{3,}|_{3,})$")) { Flush(); continue; }

            // Lines are trimmed before joining, so indentation and trailing spaces inside a
            // paragraph are lost.
            paragraph.Add(line.Trim());
        }
        Flush();
        return blocks;
    }

    /// <summary>
    /// Splits text into runs at each MdInline match. Plain text between matches becomes an
    /// unformatted run; ** and __ spans become bold, * and _ spans italic; code spans and links
    /// lose their markers. Example: "a **b** [c](u)" gives "a ", bold "b", " " and "c". An image's
    /// ! is consumed with it, leaving its alt text. Empty input returns one empty run, so every
    /// block has at least one run.
    /// </summary>
    static IReadOnlyList<TextRun> Inline(string text)
    {
        var runs = new List<TextRun>();
        int pos = 0;
        foreach (Match m in MdInline().Matches(text))
        {
            // pos is the end of the previous match. The text between it and this match, or after
            // the last match, is plain.
            if (m.Index > pos) runs.Add(new TextRun(text[pos..m.Index]));
            if (m.Groups[1].Success || m.Groups[2].Success)
                runs.Add(new TextRun(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value, Bold: true));
            else if (m.Groups[3].Success || m.Groups[4].Success)
                runs.Add(new TextRun(m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value, Italic: true));
            else if (m.Groups[5].Success)
                runs.Add(new TextRun(m.Groups[5].Value));
            else
                runs.Add(new TextRun(m.Groups[6].Value)); // link or image: label text
            pos = m.Index + m.Length;
        }
        if (pos < text.Length) runs.Add(new TextRun(text[pos..]));
        return runs.Count > 0 ? runs : new[] { new TextRun("") };
    }

    /// <summary>
    /// Parses HTML with AngleSharp and walks the tree from the body, adding blocks in document
    /// order. Recognized elements map to block kinds, while other containers such as div are
    /// descended into. Once an element becomes a block, Runs flattens everything inside it into
    /// that block, except lists nested in an li, which are walked separately.
    /// </summary>
    public static IReadOnlyList<Block> ReadHtml(string html)
    {
        var doc = new HtmlParser().ParseDocument(html);
        var blocks = new List<Block>();

        // ordered tells whether li elements found here belong to an ol. It is passed through
        // unrecognized containers, so an li wrapped in another element still gets its list's type.
        void Walk(INode node, bool ordered)
        {
            foreach (var child in node.ChildNodes)
            {
                if (child is not IElement el)
                {
                    // Bare text directly inside a container element becomes its own paragraph.
                    // Inline wrappers (span, a, b…) at block level are read as paragraphs below.
                    if (child.NodeType == AngleSharp.Dom.NodeType.Text && child.TextContent.Trim().Length > 0
                        && node is IElement p && p.LocalName is "body" or "div" or "section" or "article" or "main")
                        blocks.Add(new Block(BlockKind.Paragraph, new[] { new TextRun(Collapse(child.TextContent)) }));
                    // Comments, and text directly inside any element not named above (such as
                    // whitespace between list items), are dropped.
                    continue;
                }
                switch (el.LocalName)
                {
                    // These elements and all they contain produce nothing.
                    case "script" or "style" or "head" or "nav" or "noscript" or "template":
                        break;
                    case "h1" or "h2" or "h3" or "h4" or "h5" or "h6":
                        // The level is the digit in the tag name: "h3"[1] - '0' is 3.
                        blocks.Add(new Block(BlockKind.Heading, Runs(el), el.LocalName[1] - '0'));
                        break;
                    case "p" or "a" or "span" or "b" or "strong" or "i" or "em":
                        var paragraph = Runs(el);
                        // A wrapper holding only whitespace produces no block.
                        if (string.Concat(paragraph.Select(x => x.Text)).Trim().Length > 0)
                            blocks.Add(new Block(BlockKind.Paragraph, paragraph));
                        break;
                    case "li":
                        // Each item is one flat ListItem at level 0, with ordered taken from the
                        // nearest enclosing ol or ul.
                        blocks.Add(new Block(BlockKind.ListItem, Runs(el), 0, ordered));
                        // Runs skips a nested ul/ol, so its items follow the parent li's own.
                        foreach (var list in el.Children.Where(c => c.LocalName is "ul" or "ol")) Walk(list, list.LocalName == "ol");
                        break;
                    case "ol" or "ul":
                        // A nested list resets ordered to its own type. Its items are emitted
                        // flat, right after the parent li.
                        Walk(el, el.LocalName == "ol");
                        break;
                    case "blockquote":
                        blocks.Add(new Block(BlockKind.Quote, Runs(el)));
                        break;
                    case "pre":
                        // Preformatted text keeps its spaces and line breaks, unlike Runs; only
                        // trailing whitespace is trimmed.
                        blocks.Add(new Block(BlockKind.Code, new[] { new TextRun(el.TextContent.TrimEnd()) }));
                        break;
                    case "table":
                        // Each row becomes one paragraph of its cells' collapsed text joined by "
                        // |  ". For example, cells "A" and "B\n c" give "A  |  B c". Header cells
                        // are not marked bold here.
                        foreach (var row in el.QuerySelectorAll("tr"))
                            blocks.Add(new Block(BlockKind.Paragraph,
                                new[] { new TextRun(string.Join("  |  ", row.Children.Select(td => Collapse(td.TextContent)))) }));
                        break;
                    default:
                        Walk(el, ordered);
                        break;
                }
            }
        }
        // Starts at the body, or at the root element when Body is null; the top level counts as
        // unordered.
        Walk(doc.Body ?? (INode)doc.DocumentElement, false);
        return blocks;
    }

    /// <summary>
    /// Replaces each stretch of whitespace, newlines included, with one space and trims both ends:
    /// "  a\n  b " becomes "a b".
    /// </summary>
    static string Collapse(string s) => Regex.Replace(s, @"\s+", " ").Trim();

    /// <summary>
    /// Flattens an element's text into runs. Bold turns on inside b, strong and th, and italic
    /// inside i and em; once on, a flag stays on for everything below that element. Each text node
    /// becomes its own run, br becomes a "\n" run, and nested ul and ol are skipped.
    /// </summary>
    static IReadOnlyList<TextRun> Runs(IElement element)
    {
        var runs = new List<TextRun>();
        void Walk(INode node, bool bold, bool italic)
        {
            foreach (var child in node.ChildNodes)
            {
                if (child.NodeType == AngleSharp.Dom.NodeType.Text)
                {
                    // Whitespace is collapsed but not trimmed here, so the single space between
                    // adjacent inline elements, as in "a <b>b</b>", survives.
                    var t = Regex.Replace(child.TextContent, @"\s+", " ");
                    if (t.Length > 0) runs.Add(new TextRun(t, bold, italic));
                    continue;
                }
                if (child is not IElement el) continue;
                if (el.LocalName == "br") { runs.Add(new TextRun("\n", bold, italic)); continue; }
                if (el.LocalName is "ul" or "ol") continue;
                Walk(el, bold || el.LocalName is "b" or "strong" or "th", italic || el.LocalName is "i" or "em");
            }
        }
        Walk(element, false, false);
        // HTML collapses whitespace at the edges of a paragraph: leading space on the
        // first run and trailing space on the last.
        if (runs.Count > 0)
        {
            // Only the first and last runs are trimmed, so inner runs keep their edge spaces. A
            // first or last run that is only whitespace, such as a leading br, stays in the list
            // with empty text.
            runs[0] = runs[0] with { Text = runs[0].Text.TrimStart() };
            runs[^1] = runs[^1] with { Text = runs[^1].Text.TrimEnd() };
        }
        return runs;
    }

    /// <summary>
    /// A small RTF tokenizer that keeps paragraph text with its bold and italic flags. It reads one
    /// char at a time. Each { pushes bold, italic, skip and uc, and each } pops them, so anything
    /// set inside a group ends with the group. High characters arrive as \'hh escapes or as raw
    /// chars 128–255 and are buffered as bytes, then decoded together in the document's code page
    /// before any directly appended text and at each run end. \par ends a Paragraph block.
    /// </summary>
    public static IReadOnlyList<Block> ReadRtf(string rtf)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // The code page comes from the first \ansicpgN anywhere in the text. Without one, 1252 is
        // assumed; a number the provider does not know falls back to Latin-1.
        var match = Regex.Match(rtf, @"\\ansicpg(\d+)");
        int codePage = match.Success ? int.Parse(match.Groups[1].Value) : 1252;
        Encoding legacy;
        try { legacy = Encoding.GetEncoding(codePage); }
        catch (ArgumentException) { legacy = Encoding.Latin1; }

        var blocks = new List<Block>();
        var runs = new List<TextRun>();
        var bytes = new List<byte>();
        var text = new StringBuilder();
        var stack = new Stack<(bool Bold, bool Italic, bool Skip, int Uc)>();
        bool bold = false, italic = false, skip = false;
        int uc = 1, skipN = 0;

        // Multi-byte code pages need a character's bytes decoded together, so bytes are held until
        // something else is appended.
        void FlushBytes()
        {
            if (bytes.Count > 0) { text.Append(legacy.GetString(bytes.ToArray())); bytes.Clear(); }
        }
        // Closes the current run with the formatting in effect before the change that calls it.
        // That is why the bold, italic and plain cases flush before changing their flags.
        void FlushRun()
        {
            FlushBytes();
            if (text.Length > 0) { runs.Add(new TextRun(text.ToString(), bold, italic)); text.Clear(); }
        }
        // A paragraph whose runs are all whitespace is dropped, but the runs are cleared either
        // way.
        void Paragraph()
        {
            FlushRun();
            if (runs.Any(r => r.Text.Trim().Length > 0)) blocks.Add(new Block(BlockKind.Paragraph, runs.ToArray()));
            runs.Clear();
        }

        for (int i = 0; i < rtf.Length; i++)
        {
            char c = rtf[i];
            switch (c)
            {
                case '{':
                    // Each group saves the state. A } with nothing left on the stack leaves the
                    // state as it is instead of throwing.
                    FlushRun();
                    stack.Push((bold, italic, skip, uc));
                    break;
                case '}':
                    FlushRun();
                    if (stack.Count > 0) (bold, italic, skip, uc) = stack.Pop();
                    break;
                case '\\':
                {
                    // A backslash as the very last char is ignored.
                    if (i + 1 >= rtf.Length) break;
                    char next = rtf[i + 1];
                    if (next == '\'' && i + 3 < rtf.Length)
                    {
                        if (!skip && skipN == 0) bytes.Add(Convert.ToByte(rtf.Substring(i + 2, 2), 16));
                        else if (skipN > 0) skipN--;
                        i += 3;
                        break;
                    }
                    // Escaped \, { and } are literal text. Bytes are flushed first so the text
                    // stays in order.
                    if (next is '\\' or '{' or '}')
                    {
                        if (!skip) { FlushBytes(); text.Append(next); }
                        i++;
                        break;
                    }
                    // \* marks an ignorable destination. skip stays set until the enclosing } pops
                    // the saved state.
                    if (next == '*') { skip = true; i++; break; }
                    // \~ is a non-breaking space.
                    if (next == '~') { if (!skip) { FlushBytes(); text.Append('\u00A0'); } i++; break; }

                    // A control word is letters, an optional signed number and one optional space
                    // delimiter, all consumed; the look-ahead is capped at 39 chars. Example: in
                    // "\fs24 Hello", the word is fs and the parameter 24, and i lands on the space
                    // so the next char read is H.
                    var m = Regex.Match(rtf[(i + 1)..Math.Min(rtf.Length, i + 40)], @"^([a-zA-Z]+)(-?\d+)? ?");
                    // Any other control symbol, such as \- or \_, is dropped along with its
                    // character.
                    if (!m.Success) { i++; break; }
                    i += m.Length;
                    var word = m.Groups[1].Value;
                    int? param = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : null;

                    // Control words not listed below are consumed and ignored.
                    switch (word)
                    {
                        // destinations carrying text we must not print
                        case "fonttbl" or "colortbl" or "stylesheet" or "info" or "pict" or "header"
                                or "footer" or "listtable" or "themedata" or "datastore"
                                or "listoverridetable" or "latentstyles":
                            skip = true;
                            break;

                        // \par ends the paragraph block, while \line is a line break inside it.
                        // Both are ignored in skipped groups.
                        case "line" or "par":
                            if (skip) break;
                            if (word == "par") Paragraph(); else { FlushBytes(); text.Append('\n'); }
                            break;
                        case "tab":
                            if (skip) break;
                            FlushBytes(); text.Append('\t');
                            break;
                        // A bare \b or any nonzero value turns the style on, and \b0 turns it off.
                        // For a bare \b, param is null, and null != 0 is true.
                        case "b": FlushRun(); bold = param != 0; break;
                        case "i": FlushRun(); italic = param != 0; break;
                        case "plain": FlushRun(); bold = italic = false; break;
                        case "uc": uc = param ?? 1; break;
                        case "u":
                            if (param is { } u)
                            {
                                if (!skip) { FlushBytes(); text.Append((char)(u < 0 ? u + 65536 : u)); }
                                skipN = uc;
                            }
                            break;
                    }
                    break;
                }
                case '\r' or '\n': break; // raw newlines are not significant in RTF
                default:
                    if (skipN > 0) skipN--;
                    else if (!skip)
                    {
                        if (c < 128 || c > 255) { FlushBytes(); text.Append(c); }
                        else bytes.Add((byte)c);
                    }
                    break;
            }
        }
        // This last call keeps the text after the final \par.
        Paragraph();
        return blocks;
    }

    /// <summary>
    /// Reads a Word document paragraph by paragraph. Descendants finds paragraphs at any depth,
    /// including those in tables. Each paragraph's runs keep their bold and italic flags. The block
    /// kind comes from the paragraph style, matched against the style ids WriteDocx writes, so its
    /// headings, list items and quotes read back as such.
    /// </summary>
    public static IReadOnlyList<Block> ReadDocx(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        // A package without a main part, document or body is reported as invalid data.
        var body = doc.MainDocumentPart?.Document?.Body ?? throw new InvalidDataException("Empty Word document");
        var blocks = new List<Block>();
        foreach (var paragraph in body.Descendants<Paragraph>())
        {
            var runs = new List<TextRun>();
            // Runs directly under the paragraph and those inside its hyperlinks are read in
            // document order, so a link in mid-sentence stays in place.
            foreach (var run in paragraph.Descendants<Run>().Where(r => r.Parent == paragraph || r.Parent is Hyperlink h && h.Parent == paragraph))
            {
                var rp = run.RunProperties;
                // A Bold or Italic element with no value means on, and an explicit false value
                // means off. Formatting inherited only from a style is not read.
                bool bold = rp?.Bold is { } b && (b.Val is null || b.Val.Value);
                bool italic = rp?.Italic is { } it && (it.Val is null || it.Val.Value);
                var sb = new StringBuilder();
                // Text, tabs and breaks are joined in order; any other run child adds nothing.
                foreach (var child in run.ChildElements)
                    sb.Append(child switch
                    {
                        Text t => t.Text,
                        TabChar => "\t",
                        Word.Break => "\n",
                        _ => ""
                    });
                if (sb.Length > 0) runs.Add(new TextRun(sb.ToString(), bold, italic));
            }
            // Paragraphs with no visible text are dropped.
            if (runs.Count == 0 || string.Concat(runs.Select(x => x.Text)).Trim().Length == 0) continue;

            var style = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? "";
            // A Title style becomes a level-1 heading, and "Heading2" or "heading 2" becomes level
            // 2. Only one digit is read, so levels range from 0 to 9, and the writers clamp them
            // to 1–6.
            var heading = Regex.Match(style, @"^(?:Heading|heading)\s?(\d)$");
            if (style.Equals("Title", StringComparison.OrdinalIgnoreCase)) blocks.Add(new Block(BlockKind.Heading, runs, 1));
            else if (heading.Success) blocks.Add(new Block(BlockKind.Heading, runs, int.Parse(heading.Groups[1].Value)));
            else if (paragraph.ParagraphProperties?.NumberingProperties is not null
                     || style.Contains("List", StringComparison.OrdinalIgnoreCase))
            {
                // The "• " or "3. " run that WriteDocx puts before an item's text is dropped; a
                // number marks the item as ordered.
                bool ordered = Regex.IsMatch(runs[0].Text, @"^\d+\. $");
                // Example: runs "3. " and "Item" give an ordered item with just "Item". A first
                // run such as "3. x" or "•x" does not match and is kept whole.
                if (ordered || runs[0].Text == "• ") runs.RemoveAt(0);
                blocks.Add(new Block(BlockKind.ListItem, runs, 0, ordered));
            }
            else if (style.Contains("Quote", StringComparison.OrdinalIgnoreCase)) blocks.Add(new Block(BlockKind.Quote, runs));
            else blocks.Add(new Block(BlockKind.Paragraph, runs));
        }
        return blocks;
    }

    /// <summary>
    /// Reads an OpenDocument text package by loading content.xml from the zip. It first records
    /// which styles declared in that file turn on bold or italic. Then it reads every text:h and
    /// text:p under office:text, in document order, into runs whose flags build up through nested
    /// spans by style name.
    /// </summary>
    public static IReadOnlyList<Block> ReadOdt(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        XDocument content;
        using (var stream = (zip.GetEntry("content.xml")
            ?? throw new InvalidDataException("Not an OpenDocument text")).Open())
            content = XDocument.Load(stream);
        // OpenDocument namespace URIs. Element and attribute names must carry them to match.
        var text = (XNamespace)"urn:oasis:names:tc:opendocument:xmlns:text:1.0";
        var style = (XNamespace)"urn:oasis:names:tc:opendocument:xmlns:style:1.0";
        var fo = (XNamespace)"urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";
        var office = (XNamespace)"urn:oasis:names:tc:opendocument:xmlns:office:1.0";

        // Formatting lives in styles: find which of them are bold or italic.
        var boldStyles = new HashSet<string>();
        var italicStyles = new HashSet<string>();
        // Only a font-weight of exactly "bold" and a font-style of exactly "italic" are
        // recognized; numeric weights such as 700 are not.
        foreach (var s in content.Descendants(style + "style"))
        {
            string name = (string?)s.Attribute(style + "name") ?? "";
            var props = s.Element(style + "text-properties");
            if ((string?)props?.Attribute(fo + "font-weight") == "bold") boldStyles.Add(name);
            if ((string?)props?.Attribute(fo + "font-style") == "italic") italicStyles.Add(name);
        }

        // Recursively collects runs from an element's children. Text nodes keep their raw value,
        // line-break and tab become "\n" and "\t", and text:s becomes c spaces, or one space
        // without c. Any other element is descended into, with its style-name's bold or italic
        // added to what the parent already had. Example: text:s with c="3" gives "   ".
        IReadOnlyList<TextRun> Runs(XElement e, bool bold = false, bool italic = false)
        {
            var runs = new List<TextRun>();
            foreach (var node in e.Nodes())
            {
                switch (node)
                {
                    case XText x:
                        runs.Add(new TextRun(x.Value, bold, italic));
                        break;
                    case XElement el when el.Name == text + "line-break":
                        runs.Add(new TextRun("\n", bold, italic));
                        break;
                    case XElement el when el.Name == text + "tab":
                        runs.Add(new TextRun("\t", bold, italic));
                        break;
                    // A paragraph nested in this one (a note's body, a text box) is read by the
                    // loop below, so it is not inlined here as well.
                    case XElement el when el.Name == text + "p" || el.Name == text + "h":
                        break;
                    case XElement el when el.Name == text + "s":
                        runs.Add(new TextRun(new string(' ', (int?)el.Attribute(text + "c") ?? 1), bold, italic));
                        break;
                    case XElement el:
                        string s = (string?)el.Attribute(text + "style-name") ?? "";
                        runs.AddRange(Runs(el, bold || boldStyles.Contains(s), italic || italicStyles.Contains(s)));
                        break;
                }
            }
            return runs;
        }

        var blocks = new List<Block>();
        // The first office:text element is the body; a package without one is invalid.
        var body = content.Descendants(office + "text").FirstOrDefault()
                ?? throw new InvalidDataException("Empty document");
        // Descendants finds paragraphs at any depth, in lists, tables and frames, in document
        // order. Because nested ones are skipped by Runs, each piece of text appears only once.
        foreach (var el in body.Descendants()
                .Where(d => d.Name == text + "h" || d.Name == text + "p"))
        {
            var runs = Runs(el);
            if (string.Concat(runs.Select(r => r.Text)).Trim().Length == 0) continue;
            // Heading level is text:outline-level, defaulting to 1. A paragraph is a list item
            // only when its direct parent is text:list-item.
            if (el.Name == text + "h") blocks.Add(new Block(BlockKind.Heading, runs, (int?)el.Attribute(text + "outline-level") ?? 1));
            else if (el.Parent?.Name == text + "list-item") blocks.Add(new Block(BlockKind.ListItem, runs));
            else blocks.Add(new Block(BlockKind.Paragraph, runs));
        }
        return blocks;
    }

    /// <summary>
    /// Extracts each page's text with PdfPig's content-order extractor and splits it at blank lines
    /// with ReadText. Pages are appended in order, so a paragraph that crosses a page break becomes
    /// two blocks. Every block is a plain Paragraph without formatting.
    /// </summary>
    public static IReadOnlyList<Block> ReadPdf(string path)
    {
        // Unreadable files (scans, protected, non-PDF) become a clear error rather
        // than a crash.
        try
        {
            using var doc = UglyToad.PdfPig.PdfDocument.Open(path);
            var blocks = new List<Block>();
            foreach (var page in doc.GetPages())
                blocks.AddRange(ReadText(UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor
                        .ContentOrderTextExtractor.GetText(page)));
            return blocks;
        }
        catch (Exception ex) when (ex is not IOException and not UnauthorizedAccessException)
        {
            throw new InvalidDataException($"Cannot read the text of this PDF (it may be scanned, protected or damaged): {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Writes the model in the given format, which must be one of Outputs exactly as written. Text
    /// is UTF-8 with a byte order mark; md and html are UTF-8 without one. RTF can be written as
    /// ASCII because ToRtf escapes every char above 127.
    /// </summary>
    public static void Write(DocModel doc, string format, Stream output)
    {
        switch (format)
        {
            case "txt":
                output.Write(Encoding.UTF8.GetPreamble());
                // Every \n from ToText, including those inside runs, becomes \r\n.
                output.Write(Encoding.UTF8.GetBytes(ToText(doc).Replace("\n", "\r\n")));
                break;
            case "md":
                output.Write(Encoding.UTF8.GetBytes(ToMarkdown(doc)));
                break;
            case "html":
                output.Write(Encoding.UTF8.GetBytes(ToHtml(doc)));
                break;
            case "rtf":
                output.Write(Encoding.ASCII.GetBytes(ToRtf(doc)));
                break;
            case "docx":
                WriteDocx(doc, output);
                break;
            case "pdf":
                WritePdf(doc, output);
                break;
            default:
                throw new ArgumentException($"Unsupported document output {format}");
        }
    }

    /// <summary>
    /// The marker that the text, RTF, docx and PDF writers put before a list item: a bullet for
    /// unordered items and "n. " for ordered ones, where index is the caller's running count. Other
    /// blocks get an empty string.
    /// </summary>
    static string Prefix(Block b, int index) => b switch
    {
        { Kind: BlockKind.ListItem, Ordered: false } => "• ",
        { Kind: BlockKind.ListItem } => $"{index}. ",
        _ => ""
    };

    /// <summary>
    /// Renders plain text. Each block is its text followed by a blank line, except list items,
    /// which end with one newline so a list stays together. index counts consecutive list items and
    /// restarts after any other block: item, item, paragraph, item are numbered 1, 2, then 1.
    /// Trailing whitespace is trimmed and a single final newline is added.
    /// </summary>
    public static string ToText(DocModel doc)
    {
        var sb = new StringBuilder();
        int index = 0;
        foreach (var block in doc.Blocks)
        {
            index = block.Kind == BlockKind.ListItem ? index + 1 : 0;
            sb.Append(Prefix(block, index)).Append(block.Text).Append(block.Kind == BlockKind.ListItem ? "\n" : "\n\n");
        }
        return sb.ToString().TrimEnd() + "\n";
    }

    public static string ToMarkdown(DocModel doc)
    {
        static string Md(TextRun r)
        {
            // Markdown specials get a backslash and newlines become hard breaks, with two spaces
            // before the newline. Example: a bold run "a_b\nc" becomes "**a\_b  \nc**".
            // Whitespace-only runs are returned without emphasis markers.
            var t = Regex.Replace(r.Text, @"([\\*_`#\[\]])", @"\$1").Replace("\n", "  \n");
            if (t.Trim().Length == 0) return t;
            return (r.Bold, r.Italic) switch
            {
                (true, true) => $"***{t}***",
                (true, false) => $"**{t}**",
                (false, true) => $"*{t}*",
                _ => t
            };
        }
        var sb = new StringBuilder();
        int index = 0;
        foreach (var block in doc.Blocks)
        {
            // Headings use one to six hashes after clamping, and ordered items are renumbered from
            // the running count. Code blocks put block.Text inside a fence without escaping.
            index = block.Kind == BlockKind.ListItem ? index + 1 : 0;
            var content = string.Concat(block.Runs.Select(Md));
            sb.Append(block.Kind switch
            {
                BlockKind.Heading => new string('#', Math.Clamp(block.Level, 1, 6)) + " " + content + "\n\n",
                BlockKind.ListItem => (block.Ordered ? $"{index}. " : "- ") + content + "\n",
                BlockKind.Quote => "> " + content + "\n\n",
                BlockKind.Code => "```\n" + block.Text + "\n```\n\n",
                _ => content + "\n\n"
            });
        }
        return sb.ToString().TrimEnd() + "\n";
    }

    /// <summary>
    /// Builds a standalone HTML page with embedded CSS. Run text is HTML-encoded before tags are
    /// added, so &lt;, &amp; and quotes show as text, and newlines become &lt;br&gt;. A bold and
    /// italic run nests as &lt;em&gt;&lt;strong&gt;…&lt;/strong&gt;&lt;/em&gt;.
    /// </summary>
    public static string ToHtml(DocModel doc)
    {
        string H(TextRun r)
        {
            var t = WebUtility.HtmlEncode(r.Text).Replace("\n", "<br>");
            if (r.Bold) t = $"<strong>{t}</strong>";
            if (r.Italic) t = $"<em>{t}</em>";
            return t;
        }
        var sb = new StringBuilder();
        // The page is marked right-to-left, with lang ar, only when more than half the blocks are
        // right-to-left. With 5 blocks, 3 > 5 / 2 qualifies; with 4 blocks, 2 does not. An empty
        // document is left-to-right.
        bool rtl = doc.Blocks.Count(b => b.RightToLeft) > doc.Blocks.Count / 2;
        sb.Append($"<!doctype html>\n<html lang=\"{(rtl ? "ar" : "en")}\" dir=\"{(rtl ? "rtl" : "ltr")}\">\n<head>\n"
                + $"<meta charset=\"utf-8\">\n<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n"
                + $"<title>{WebUtility.HtmlEncode(doc.Title)}</title>\n"
                + "<style>body{font-family:'Segoe UI',Tahoma,Arial,sans-serif;max-width:46em;margin:2em auto;padding:0 1em;line-height:1.6}"
                + "pre{background:#f4f6f8;padding:1em;overflow:auto}blockquote{border-inline-start:4px solid #ccc;margin:0;padding-inline-start:1em;color:#444}</style>\n"
                + "</head>\n<body>\n");

        string? open = null; // "ul"/"ol" while inside a list
        foreach (var block in doc.Blocks)
        {
            string? want = block.Kind == BlockKind.ListItem ? (block.Ordered ? "ol" : "ul") : null;
            // A list element opens or closes only when the wanted list type changes. Consecutive
            // items share one ul or ol, and an ordered item after an unordered one closes the ul
            // and opens an ol.
            if (open != want) { if (open != null) sb.Append("</").Append(open).Append(">\n"); if (want != null) sb.Append('<').Append(want).Append(">\n"); open = want; }

            // dir="auto" lets each paragraph take its own direction instead of the
            // document's.
            string d = " dir=\"auto\"";
            var content = string.Concat(block.Runs.Select(H));
            sb.Append(block.Kind switch
            {
                BlockKind.Heading => $"<h{Math.Clamp(block.Level, 1, 6)}{d}>{content}</h{Math.Clamp(block.Level, 1, 6)}>\n",
                BlockKind.ListItem => $"<li{d}>{content}</li>\n",
                BlockKind.Quote => $"<blockquote{d}>{content}</blockquote>\n",
                BlockKind.Code => "<pre>" + WebUtility.HtmlEncode(block.Text) + "</pre>\n",
                _ => $"<p{d}>{content}</p>\n"
            });
        }
        // Closes a list that runs to the end of the document.
        if (open != null) sb.Append("</").Append(open).Append(">\n");
        sb.Append("</body>\n</html>\n");
        return sb.ToString();
    }

    public static string ToRtf(DocModel doc)
    {
        static string Esc(string s)
        {
            var sb = new StringBuilder();
            foreach (var c in s)
            {
                if (c is '\\' or '{' or '}') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\line ");
                else if (c == '\t') sb.Append("\\tab ");
                else if (c < 128) sb.Append(c);
                else sb.Append("\\u").Append((short)c).Append('?');
            }
            return sb.ToString();
        }
        var sb = new StringBuilder(@"{\rtf1\ansi\ansicpg1252\deff0{\fonttbl{\f0\fnil Segoe UI;}{\f1\fmodern Consolas;}}\uc1" + "\n");
        int index = 0;
        foreach (var block in doc.Blocks)
        {
            index = block.Kind == BlockKind.ListItem ? index + 1 : 0;
            // Sizes are in half-points: 40 (20 pt) for level-1 headings, 32 for level 2, 28 for
            // deeper levels, and 22 (11 pt) for all else.
            int size = block.Kind switch { BlockKind.Heading => block.Level <= 1 ? 40 : block.Level == 2 ? 32 : 28, _ => 22 };
            sb.Append(@"\pard").Append(block.RightToLeft ? @"\rtlpar\qr" : @"\ltrpar")
              .Append(@"\sa160\fs").Append(size)
              .Append(block.Kind == BlockKind.Code ? @"\f1" : @"\f0").Append(' ');
            if (block.Kind == BlockKind.ListItem) sb.Append(Esc(Prefix(block, index)));
            foreach (var r in block.Runs)
                sb.Append(r.Bold || block.Kind == BlockKind.Heading ? @"\b " : "")
                  .Append(r.Italic || block.Kind == BlockKind.Quote ? @"\i " : "")
                  .Append(Esc(r.Text))
                  .Append(r.Bold || block.Kind == BlockKind.Heading ? @"\b0 " : "")
                  .Append(r.Italic || block.Kind == BlockKind.Quote ? @"\i0 " : "");
            sb.Append(@"\par" + "\n");
        }
        return sb.Append('}').ToString();
    }

    /// <summary>
    /// Builds the Word package in a MemoryStream and copies it to output only after the using block
    /// has disposed the package, which is when the package is saved. A style part defines the ten
    /// paragraph styles used below. Each block becomes one paragraph, and a list item's marker goes
    /// in as a separate leading run, which ReadDocx recognizes and removes.
    /// </summary>
    public static void WriteDocx(DocModel doc, Stream output)
    {
        using var ms = new MemoryStream();
        using (var word = WordprocessingDocument.Create(ms, WordprocessingDocumentType.Document))
        {
            var main = word.AddMainDocumentPart();
            var styles = main.AddNewPart<StyleDefinitionsPart>();
            // Sizes are in half-points, from 36 (18 pt) for Heading1 down to 22. Every style
            // except Normal is based on Normal, which is the default.
            styles.Styles = new Styles(
                Style("Normal", "Normal", 22, false, null),
                Style("Heading1", "heading 1", 36, true, "Normal"),
                Style("Heading2", "heading 2", 30, true, "Normal"),
                Style("Heading3", "heading 3", 26, true, "Normal"),
                Style("Heading4", "heading 4", 24, true, "Normal"),
                Style("Heading5", "heading 5", 22, true, "Normal"),
                Style("Heading6", "heading 6", 22, true, "Normal"),
                Style("ListParagraph", "List Paragraph", 22, false, "Normal"),
                Style("Quote", "Quote", 22, false, "Normal"),
                Style("Code", "Code", 20, false, "Normal"));

            var body = new Body();
            int index = 0;
            foreach (var block in doc.Blocks)
            {
                index = block.Kind == BlockKind.ListItem ? index + 1 : 0;
                var pp = new ParagraphProperties();
                string? styleId = block.Kind switch
                {
                    BlockKind.Heading => $"Heading{Math.Clamp(block.Level, 1, 6)}",
                    BlockKind.ListItem => "ListParagraph",
                    BlockKind.Quote => "Quote",
                    BlockKind.Code => "Code",
                    _ => null
                };
                // Plain paragraphs get no style id and so fall back to the default Normal style.
                if (styleId != null) pp.Append(new ParagraphStyleId { Val = styleId });
                // BiDi makes the paragraph right-to-left, and Justification aligns it right.
                if (block.RightToLeft)
                {
                    pp.Append(new BiDi());
                    pp.Append(new Justification { Val = JustificationValues.Right });
                }

                var paragraph = new Paragraph(pp);
                IEnumerable<TextRun> runs = block.Runs;
                if (block.Kind == BlockKind.ListItem)
                    runs = runs.Prepend(new TextRun(Prefix(block, index)));
                foreach (var r in runs)
                {
                    var rp = new RunProperties();
                    if (r.Bold) rp.Append(new Bold());
                    if (r.Italic) rp.Append(new Italic());
                    if (block.Kind == BlockKind.Code) rp.Append(new RunFonts { Ascii = "Consolas", HighAnsi = "Consolas" });
                    // Each run is tested separately with IsRtl, so in a mixed paragraph only runs
                    // whose first letter is right-to-left get the flag.
                    if (IsRtl(r.Text)) rp.Append(new RightToLeftText());

                    var run = new Run(rp);
                    // Each \n becomes a break between text pieces, so "a\nb" gives text "a", a
                    // break, then text "b". Preserve keeps leading and trailing spaces in each
                    // piece.
                    var lines = r.Text.Split('\n');
                    for (int i = 0; i < lines.Length; i++)
                    {
                        if (i > 0) run.Append(new Word.Break());
                        run.Append(new Text(lines[i]) { Space = SpaceProcessingModeValues.Preserve });
                    }
                    paragraph.Append(run);
                }
                body.Append(paragraph);
            }
            // Page size and margins are in twentieths of a point. The section properties are
            // appended after all paragraphs, as the last child of the body.
            body.Append(new SectionProperties(new PageSize { Width = 11906U, Height = 16838U },
                new PageMargin { Top = 1134, Bottom = 1134, Left = 1134U, Right = 1134U }));
            main.Document = new Word.Document(body);
            // The package title comes from the model title.
            word.PackageProperties.Title = doc.Title;
        }
        // Writing left the position at the end, so the stream is rewound before it is copied.
        ms.Position = 0;
        ms.CopyTo(output);
    }

    /// <summary>
    /// Creates one paragraph style in Segoe UI for both Latin and complex-script text, at the given
    /// size in half-points. It has 160 twentieths (8 pt) of space after and line spacing 300 in
    /// 240ths (1.25 lines), and bold styles get bold for both scripts. BasedOn is inserted at index
    /// 1, right after the name, keeping the child order the schema requires.
    /// </summary>
    static Style Style(string id, string name, int halfPoints, bool bold, string? basedOn)
    {
        var rpr = new StyleRunProperties(
            new RunFonts { Ascii = "Segoe UI", HighAnsi = "Segoe UI", ComplexScript = "Segoe UI" },
            new FontSize { Val = halfPoints.ToString() },
            new FontSizeComplexScript { Val = halfPoints.ToString() });
        if (bold) rpr.Append(new Bold(), new BoldComplexScript());
        var style = new Style(
                new StyleName { Val = name },
                new StyleParagraphProperties(new SpacingBetweenLines { After = "160", Line = "300",
                        LineRule = LineSpacingRuleValues.Auto }),
                rpr)
        { Type = StyleValues.Paragraph, StyleId = id };
        if (basedOn != null) style.InsertAt(new BasedOn { Val = basedOn }, 1);
        if (id == "Normal") style.Default = true;
        return style;
    }
}
public static partial class Documents
{
    /// <summary>
    /// Draws the model onto PDF pages with SkiaSharp, one block's plain text at a time, without
    /// per-run formatting. A line is bold only for headings or when every run is bold and
    /// non-blank. y tracks the top of the next line on the current page. Each block's text, with
    /// its list marker, is split at \n, and each piece is word-wrapped to the width left after
    /// margins and indent. Lines start at the margin plus indent, or end there for right-to-left
    /// blocks.
    /// </summary>
    public static void WritePdf(DocModel doc, Stream output)
    {
        using var stream = new SKManagedWStream(output);
        using var pdf = SKDocument.CreatePdf(stream, new SKDocumentPdfMetadata
        {
            Title = doc.Title,
            Creator = "QuameRix",
            Producer = "QuameRix"
        });

        // Units are points. bottom is the lowest y a line may reach.
        const float width = 595, height = 842, margin = 56, bottom = height - 56;
        SKCanvas? canvas = null;
        float y = 0;
        // Ends the open page, if any, then begins a new one and resets y to the top margin; the
        // first call only begins a page.
        void NewPage() { if (canvas != null) pdf.EndPage(); canvas = pdf.BeginPage(width, height); y = margin; }

        NewPage();
        int index = 0;
        foreach (var block in doc.Blocks)
        {
            index = block.Kind == BlockKind.ListItem ? index + 1 : 0;
            // Headings are 22 pt at level 1 or below, 18 at level 2 and 15 deeper; code is 10 pt
            // and other text 11.
            float size = block.Kind == BlockKind.Heading ? block.Level <= 1 ? 22f : block.Level == 2 ? 18f : 15f
                : block.Kind == BlockKind.Code ? 10f : 11f;
            bool bold = block.Kind == BlockKind.Heading;
            float indent = block.Kind is BlockKind.ListItem or BlockKind.Quote ? 18 : 0;
            var color = block.Kind == BlockKind.Quote ? new SKColor(68, 75, 85) : SKColors.Black;
            string line = (block.Kind == BlockKind.ListItem ? Prefix(block, index) : "") + block.Text;
            // The face a line is drawn in, which its width is measured in too.
            bool drawnBold = bold || block.Runs.All(r => r.Bold && r.Text.Trim().Length > 0);

            foreach (var paragraph in line.Split('\n'))
                foreach (var rendered in WrapLine(paragraph, width - margin * 2 - indent, size, bold || block.Runs.All(r => r.Bold)))
                {
                    // Line height is 1.45 times the size, so 11 pt text gives 15.95 pt. A line
                    // that would pass bottom moves to a new page before it is drawn.
                    float lh = size * 1.45f;
                    if (y + lh > bottom) NewPage();
                    float w = Imaging.MeasureText(rendered, size, drawnBold);
                    // Right-to-left lines are measured so their right edge meets the margin less
                    // the indent; left-to-right lines start at the margin plus the indent.
                    float x = block.RightToLeft ? width - margin - indent - w : margin + indent;
                    Imaging.DrawText(canvas!, rendered, x, y + size,
                        size, color, drawnBold);
                    y += lh;
                }
            // After a block come 2 pt between list items, keeping lists tight, or otherwise 0.6 of
            // the font size.
            y += block.Kind == BlockKind.ListItem ? 2 : size * 0.6f;
        }
        // Ends the last page and closes the document, which completes the PDF on the stream.
        pdf.EndPage();
        pdf.Close();
    }

    /// <summary>Greedy word wrap that also breaks over-long words.</summary>
    static IEnumerable<string> WrapLine(string text, float width, float size, bool bold)
    {
        // A blank input still yields one empty line, so blank lines inside a block keep their
        // height on the page.
        if (text.Trim().Length == 0) { yield return ""; yield break; }
        // Leading spaces (a code line's indent) start the first line and are kept.
        string current = text[..(text.Length - text.TrimStart(' ').Length)];
        // Words are split on single spaces, so repeated spaces give empty words, and those are
        // rejoined as spaces.
        foreach (var word in text.TrimStart(' ').Split(' '))
        {
            // A word joins current after a space, unless current holds only the leading indent. If
            // the longer line would be too wide and current has text, current is yielded and the
            // word starts a new line.
            string candidate = current.Trim().Length == 0 ? current + word : current + " " + word;
            if (current.Trim().Length > 0 && Imaging.MeasureText(candidate, size, bold) > width)
            { yield return current; current = word; }
            else current = candidate;

            // A word wider than the line is cut. cut steps back from the end until the prefix
            // fits, or until two chars remain; that prefix is yielded and the rest is tested
            // again. A word three widths long yields two full-width pieces and keeps the remainder
            // as current.
            while (current.Length > 1 && Imaging.MeasureText(current, size, bold) > width)
            {
                int cut = current.Length - 1;
                while (cut > 1 && Imaging.MeasureText(current[..cut], size, bold) > width) cut--;
                yield return current[..cut];
                current = current[cut..];
            }
        }
        // The last partial line is yielded if it holds anything.
        if (current.Length > 0) yield return current;
    }
}
