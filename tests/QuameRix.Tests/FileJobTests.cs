/*
 * Runs each file job end to end through FileProcessor on files written into a temporary folder,
 * then checks what lands on disk: names, contents, and what is left beside the inputs. Run gives
 * every call a fresh processor and OutputNaming. PageWidths reads page order back from PDF widths.
 * Names lists a folder in sorted order so expected arrays can be written in a fixed order. Refused
 * jobs are checked both for their exception and for leaving no new file or folder behind.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace QuameRix.Tests;

public class FileJobTests
{
    /// <summary>
    /// Options may be null for jobs that need none, and each call starts from a new processor and
    /// naming, so nothing carries over between runs.
    /// </summary>
    static Task<ActionResult> Run(string id, string[] inputs, Dictionary<string, string>? options = null) =>
        new FileProcessor().RunAsync(id, inputs, new OutputNaming(), options);

    /// <summary>The page widths of a PDF in points, as PdfPig reads them.</summary>
    static int[] PageWidths(string path)
    {
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(path);
        // Widths are rounded to whole points so they compare as integers against the 100 + 10·i
        // widths that Inputs.Pdf writes.
        return [.. pdf.GetPages().Select(p => (int)Math.Round(p.Width))];
    }

    /// <summary>
    /// Ordinal order puts capitals before lower case, which the expected arrays rely on.
    /// </summary>
    static string[] Names(string folder) =>
        [.. Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal)!];

    [Fact]
    public async Task Merge_joins_pdfs_and_an_image_in_order()
    {
        using var dir = new TempDir();
        // The pages run 100 and 110, then the image, then 100, so the width list shows the order
        // of the inputs.
        string[] inputs = [Inputs.Pdf(dir.File("first.pdf"), 2), Inputs.Image(dir.File("photo.png"), 40, 20), Inputs.Pdf(dir.File("second.pdf"), 1)];
        var output = Assert.Single((await Run("merge", inputs)).Outputs);
        // Named after the first PDF; the 40 px wide image becomes a 30 pt page.
        Assert.Equal("first (merged).pdf", Path.GetFileName(output));
        Assert.Equal([100, 110, 30, 100], PageWidths(output));
    }

    [Fact]
    public async Task Split_by_each_page_and_by_ranges_and_refuses_bad_ranges()
    {
        using var dir = new TempDir();
        var pdf = Inputs.Pdf(dir.File("book.pdf"), 3);
        var each = Assert.Single((await Run("split", [pdf])).Outputs);
        // With no mode, each page becomes its own PDF inside a folder named after the input.
        Assert.Equal("book (split)", Path.GetFileName(each));
        Assert.Equal(["book-p1.pdf", "book-p2.pdf", "book-p3.pdf"], Names(each));
        Assert.Equal([120], PageWidths(Path.Combine(each, "book-p3.pdf")));

        // The open range 3- runs to the last page; because the first split folder already exists,
        // this one is numbered 2.
        var ranges = Assert.Single((await Run("split", [pdf], new() { ["mode"] = "ranges", ["ranges"] = "1-2, 3-" })).Outputs);
        Assert.Equal("book (split) 2", Path.GetFileName(ranges));
        Assert.Equal(["book-p1-2.pdf", "book-p3.pdf"], Names(ranges));
        Assert.Equal([100, 110], PageWidths(Path.Combine(ranges, "book-p1-2.pdf")));
        Assert.Equal([120], PageWidths(Path.Combine(ranges, "book-p3.pdf")));

        // Neither entry is usable on a three-page book: one is not a range and the other lies past
        // the end, so the job is refused and the listing afterwards shows no third split folder.
        var refused = await Assert.ThrowsAsync<ActionException>(() => Run("split", [pdf], new() { ["mode"] = "ranges", ["ranges"] = "pages, 9-12" }));
        Assert.Equal("nothing-to-do", refused.Key);
        Assert.Equal(["book (split)", "book (split) 2", "book.pdf"], Names(dir.Path));
    }

    [Fact]
    public async Task Share_ring_actions_are_left_to_the_windows_host()
    {
        using var dir = new TempDir();
        var photo = Inputs.Image(dir.File("photo.png"));
        // Each of these ids throws on this host, and the listing afterwards shows that no file was
        // written.
        foreach (var id in new[] { "share", "nearby", "copy-path" })
            await Assert.ThrowsAsync<PlatformNotSupportedException>(() => Run(id, [photo]));
        Assert.Equal([photo], Directory.GetFiles(dir.Path));
    }

    [Fact]
    public async Task Checksum_writes_sha256sum_lines()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("a.txt"), "alpha");
        File.WriteAllText(dir.File("b.bin"), "");
        // Builds one expected line in sha256sum form: lower-case hex, two spaces, the bare file
        // name, and a newline.
        string Line(string name) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(dir.File(name)))) + "  " + name + "\n";

        // Two inputs share one checksums.sha256 file, with lines in input order; the empty file
        // still gets a line.
        var both = Assert.Single((await Run("checksum", [dir.File("a.txt"), dir.File("b.bin")])).Outputs);
        Assert.Equal("checksums.sha256", Path.GetFileName(both));
        Assert.Equal(Line("a.txt") + Line("b.bin"), File.ReadAllText(both));
        // A fixed hash pins the hex case and the line layout independently of the helper.
        Assert.Equal("8ed3f6ad685b959ead7022518e1af76cd816f8e8ec7ccdda1ed4018e8f2223f8  a.txt\n", Line("a.txt"));

        var one = Assert.Single((await Run("checksum", [dir.File("a.txt")])).Outputs);
        // A single input gets its own file, named after it with .sha256 added.
        Assert.Equal(("a.txt.sha256", Line("a.txt")), (Path.GetFileName(one), File.ReadAllText(one)));
    }

    [Fact]
    public async Task Rename_copies_with_name_number_and_date()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("beach.jpg"), "one");
        File.WriteAllText(dir.File("notes.txt"), "two");
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        // The tokens are filled per file: the local date as yyyy-MM-dd, the name without its
        // extension, and a counter starting at 9, which shows as 09 and 10 here.
        var folder = Assert.Single((await Run("rename", [dir.File("beach.jpg"), dir.File("notes.txt")],
            new() { ["pattern"] = "{date} {name} {n}", ["start"] = "9" })).Outputs);
        // Copies go to a Renamed folder beside the inputs, keeping their extensions, and the
        // source files stay in place.
        Assert.Equal(dir.File("Renamed"), folder);
        Assert.Equal([$"{today} beach 09.jpg", $"{today} notes 10.txt"], Names(folder));
        Assert.Equal("two", File.ReadAllText(Path.Combine(folder, $"{today} notes 10.txt")));
        Assert.True(File.Exists(dir.File("beach.jpg")));
    }

    [Fact]
    public async Task Zip_numbers_a_repeated_file_name()
    {
        using var dir = new TempDir();
        Directory.CreateDirectory(dir.File("x"));
        Directory.CreateDirectory(dir.File("y"));
        File.WriteAllText(dir.File("x/report.txt"), "from x");
        File.WriteAllText(dir.File("y/Report.txt"), "from y");
        File.WriteAllText(dir.File("y/other.txt"), "other");
        // Report.txt and report.txt clash only when names are compared without case, and the
        // second entry's new name shows that they did.
        var output = Assert.Single((await Run("zip", [dir.File("x/report.txt"), dir.File("y/Report.txt"), dir.File("y/other.txt")])).Outputs);
        // The archive is named after the first input and written in that input's folder.
        Assert.Equal(dir.File("x/report (archive).zip"), output);
        using var archive = ZipFile.OpenRead(output);
        Assert.Equal(["report.txt", "Report 2.txt", "other.txt"], archive.Entries.Select(e => e.FullName));
        // The second entry holds the file from y, so the number went to the later duplicate.
        using var reader = new StreamReader(archive.Entries[1].Open());
        Assert.Equal("from y", reader.ReadToEnd());
    }

    /// <summary>A zip holding the given entries, each with its name as content.</summary>
    static string WriteZip(string path, params string[] entries)
    {
        // Each entry's content is its own name, so reading an entry back shows which one landed
        // where.
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var name in entries)
        {
            using var writer = new StreamWriter(archive.CreateEntry(name).Open());
            writer.Write(name);
        }
        return path;
    }

    [Fact]
    public async Task Unzip_extracts_a_normal_archive_and_refuses_a_path_outside()
    {
        using var dir = new TempDir();
        Directory.CreateDirectory(dir.File("in"));
        var good = WriteZip(dir.File("in/photos.zip"), "top.txt", "sub/deep.txt");
        // Extraction goes into a folder named after the archive, beside it, and keeps the sub
        // folder.
        var folder = Assert.Single((await Run("unzip", [good])).Outputs);
        Assert.Equal(dir.File("in/photos (extracted)"), folder);
        Assert.Equal("sub/deep.txt", File.ReadAllText(Path.Combine(folder, "sub", "deep.txt")));
        Assert.Equal(["sub", "top.txt"], Names(folder));

        // The second entry names a path above the extraction folder.
        var bad = WriteZip(dir.File("in/evil.zip"), "fine.txt", "../escaped.txt");
        await Assert.ThrowsAsync<InvalidDataException>(() => Run("unzip", [bad]));
        // Neither fine.txt nor a partial extracted folder remains, and nothing escaped to the temp
        // root.
        Assert.Equal(["evil.zip", "photos (extracted)", "photos.zip"], Names(dir.File("in")));
        Assert.Equal(["in"], Names(dir.Path));
    }
}
