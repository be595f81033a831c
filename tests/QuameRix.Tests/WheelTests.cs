/*
 * Checks which actions the wheel offers for a given input and mode, and how disabled petals,
 * favourites and a saved order reshape that list. It also checks how PetalOrdering edits the order
 * that the settings store. It then checks the paging and geometry the wheel window relies on:
 * WheelPages splits a list into pages with a More entry, WheelGeometry lays out and hit-tests each
 * page, and WheelAudit must report no problems for any sample in any mode.
 */
namespace QuameRix.Tests;

public class WheelTests
{
    static string[] Ids(IEnumerable<ToolAction> actions) => actions.Select(a => a.Id).ToArray();

    [Fact]
    public void PetalsFollowDisabledFavouritesAndTheSavedOrder()
    {
        // Two PDFs give the full Tools list in registry order.
        string[] pdfs = ["a.pdf", "b.pdf"];
        Assert.Equal(["compress", "rotate", "ocr", "copy-text", "metadata", "merge", "split", "rename", "checksum", "zip"],
            Ids(ActionRegistry.For(WheelMode.Tools, pdfs)));
        // A favourite that does not accept PDFs (unzip) adds nothing; a repeated id keeps its first place.
        var petals = ActionRegistry.For(WheelMode.Tools, pdfs, new HashSet<string> { "ocr" },
            new HashSet<string> { "zip", "unzip" }, ["split", "merge", "split"]);
        // Tracing the result: ocr is disabled and dropped; favourites come first, and only zip
        // applies; the saved order then places split and merge, ignoring the second split; the
        // rest keep registry order.
        Assert.Equal(["zip", "split", "merge", "compress", "rotate", "copy-text", "metadata", "rename", "checksum"], Ids(petals));
    }

    [Fact]
    public void MovingAPetalInSettingsReordersTheWheel()
    {
        var settings = new UserSettings();
        // As the settings window does: move within every petal of the mode, store the ids under the mode's name.
        void Move(string id, int delta) => settings.PetalOrder["Share"] = PetalOrdering.Move(PetalOrdering.Apply(
            ActionRegistry.All.Where(a => a.Mode == WheelMode.Share), settings.Favourites, settings.OrderFor(WheelMode.Share)), id, delta);
        string[] Wheel() => Ids(ActionRegistry.For(WheelMode.Share, ["photo.jpg"], settings.DisabledPetals,
            settings.Favourites, settings.OrderFor(WheelMode.Share)));

        // The photo's default Share order is share, nearby, copy-path, quick-compress, so a delta
        // of -1 puts copy-path second.
        Move("copy-path", -1);
        Assert.Equal(["share", "copy-path", "nearby", "quick-compress"], Wheel());
        // A delta past the end moves share to the last place instead of failing.
        Move("share", 9);
        Assert.Equal(["copy-path", "nearby", "quick-compress", "share"], Wheel());
        // Moving the first petal further up and moving an id the Share wheel lacks both leave the
        // order unchanged.
        Move("copy-path", -3);
        Move("zip", 1);
        Assert.Equal(["copy-path", "nearby", "quick-compress", "share"], Wheel());
    }

    /// <summary>
    /// Each row names a sample from WheelInputs and the expected ids in order; an empty string
    /// means that mode offers nothing for the sample.
    /// </summary>
    [Theory]
    [InlineData("image", WheelMode.Convert, "convert.png convert.webp convert.tiff convert.gif convert.bmp convert.ico convert.pdf")]
    [InlineData("many images", WheelMode.Tools, "compress resize crop rotate cutout ocr copy-text metadata annotate redact background mono watermark gif rename checksum zip")]
    [InlineData("pdf", WheelMode.Tools, "compress rotate ocr copy-text metadata split checksum zip")]
    [InlineData("mixed", WheelMode.Convert, "")]
    [InlineData("mixed", WheelMode.Tools, "compress ocr copy-text metadata merge rename checksum zip")]
    [InlineData("doc", WheelMode.Convert, "convert.pdf convert.txt convert.html convert.md convert.rtf")]
    [InlineData("video", WheelMode.Tools, "video-compress trim extract-audio video-gif checksum zip")]
    [InlineData("video", WheelMode.Share, "share nearby copy-path quick-compress-video")]
    [InlineData("audio", WheelMode.Convert, "convert.m4a convert.wav convert.flac")]
    [InlineData("archive", WheelMode.Tools, "checksum zip unzip")]
    [InlineData("unknown", WheelMode.Share, "share nearby copy-path")]
    [InlineData("image", WheelMode.Download, "")]
    [InlineData("url", WheelMode.Download, "dl.video dl.mp3 dl.audio dl.subs dl.thumb")]
    [InlineData("url", WheelMode.Tools, "")]
    public void EachSampleOffersItsPetals(string sample, WheelMode mode, string ids)
        => Assert.Equal(ids.Split(' ', StringSplitOptions.RemoveEmptyEntries), Ids(WheelInputs.Actions(sample, mode)));

    [Fact]
    public void EveryPageOfEverySamplePassesTheAudit()
    {
        foreach (var sample in WheelInputs.Samples.Keys)
        foreach (var mode in Enum.GetValues<WheelMode>())
        {
            // Built as the wheel window builds it: a page of the actions, laid out for its count.
            var actions = WheelInputs.Actions(sample, mode);
            // Pages are built for every index below WheelPages.Count, just as the window pages
            // through them.
            var pages = Enumerable.Range(0, WheelPages.Count(actions.Count)).Select(p => WheelPages.Page(actions, p)).ToList();
            // Once the More entries are dropped, joining the pages must give back every action
            // exactly once and in order.
            Assert.Equal(Ids(actions), Ids(pages.SelectMany(p => p).Where(a => a != WheelPages.More)));
            foreach (var page in pages)
            {
                // Each page gets its own layout sized to its count, including any More petal.
                var petals = WheelGeometry.Layout(page.Count);
                Assert.Empty(WheelAudit.Problems(petals).Select(p => $"{sample}/{mode}: {p}"));
                // A click on a petal's centre picks that petal.
                Assert.Equal(Enumerable.Range(0, petals.Count), petals.Select(p => WheelGeometry.HitTest(petals, p.X, p.Y)));
                // Arabic mirrors the same ring.
                Assert.Equal(petals.Select(p => (-p.X, p.Y)), WheelGeometry.Layout(page.Count, rightToLeft: true).Select(p => (p.X, p.Y)));
            }
        }
        var tools = WheelInputs.Actions("image", WheelMode.Tools);
        // The image Tools list fills a first page with nine actions plus More and leaves six for
        // the second page.
        Assert.Equal([9, 6], Enumerable.Range(0, 2).Select(p => WheelPages.Page(tools, p).Count(a => a != WheelPages.More)));
        // Index -1 still yields a page, and that page ends with More.
        Assert.Equal(WheelPages.More, WheelPages.Page(tools, -1)[^1]);
    }
}
