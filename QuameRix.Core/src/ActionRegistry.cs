/*
 * Defines the catalogue of wheel actions and the rules for which ones show up and in what order.
 * Build creates one Convert action for each target in FormatMatrix, followed by a fixed list of
 * Tools and Share actions, each with a predicate over the selected paths. The result is stored
 * once in All. For filters All by mode, by each action's Accepts check and by the user's disabled
 * set, then passes the survivors to PetalOrdering.Apply for sorting. PetalOrdering.Move produces a
 * complete id list of the kind Apply takes as its order argument.
 */
namespace QuameRix.Core;

/// <summary>Every action the wheel can offer, with the predicate deciding when it appears
/// for a given selection. Actions discriminate by file type and selection size.</summary>
public static class ActionRegistry
{
    /// <summary>
    /// Scans All from the start and returns the first action whose Id equals id, or the default
    /// ToolAction when none matches.
    /// </summary>
    public static ToolAction Find(string id) => All.FirstOrDefault(a => a.Id == id);

    /// <summary>
    /// Shorthand that keeps the long choice tables below readable.
    /// </summary>
    static OptionChoice C(string value, string key) => new(value, key);

    /// <summary>
    /// Static initializers run in textual order, so this field must stay above All. If All were
    /// declared first, Build would run before this field is set and the compress action would
    /// capture an unset value.
    /// </summary>
    public static readonly OptionField CompressLevel = new("level", "tool.compress.level", OptionKind.Choice, "balanced", new[]
    {
        new OptionChoice("balanced", "tool.compress.balanced"),
        new OptionChoice("strong", "tool.compress.strong"),
        new OptionChoice("lossless", "tool.compress.lossless"),
    });

    /// <summary>
    /// These selection predicates delegate to FormatMatrix.All, which tests every path against one
    /// kind. AllOf lets each path match either of two kinds, so a mixed image and PDF selection
    /// passes ImagesOrPdfs.
    /// </summary>
    static bool Images(IReadOnlyList<string> f) => FormatMatrix.All(f, FileKind.Image);
    static bool Pdfs(IReadOnlyList<string> f) => FormatMatrix.All(f, FileKind.Pdf);
    static bool ImagesOrPdfs(IReadOnlyList<string> f) => FormatMatrix.AllOf(f, FileKind.Image, FileKind.Pdf);

    /// <summary>
    /// Produces the entries in declaration order rather than display order. Display order comes
    /// from each entry's Order number, applied later by PetalOrdering.
    /// </summary>
    static ToolAction[] Build()
    {
        var list = new List<ToolAction>();
        // Gives the Convert actions Order values 0, 1, 2 and so on, in the same sequence as
        // FormatMatrix.AllTargets.
        int i = 0;
        foreach (var target in FormatMatrix.AllTargets)
        {
            // Since C# 5, foreach creates a fresh target for each iteration, so each lambda tests
            // its own target and not the last one in the loop.
            list.Add(new ToolAction("convert." + target, WheelMode.Convert, FormatMatrix.Label(target), FormatMatrix.Icon(target),
                f => FormatMatrix.Targets(f).Contains(target), i++));
        }

        // Order values are only compared within one mode, and they repeat: video-compress and
        // audio-compress both use 10, like compress. Any tie falls through to ordinal Id order in
        // Apply. Checksum, rename, zip and unzip use 940 to 970 so they sort after the other
        // tools. A field with VisibleWhen, such as resize's custom number, depends on the named
        // sibling field holding that value. Only the three Share entries share, nearby and
        // copy-path set AppHandled.
        list.AddRange(new ToolAction[]
        {
            // Tools ring
            new("compress", WheelMode.Tools, "tool.compress", Icons.ArrowMinimize, ImagesOrPdfs, 10, new[] { CompressLevel }),
            new("resize", WheelMode.Tools, "tool.resize", Icons.ResizeImage, Images, 20,
                new OptionField[] { new("size", "tool.resize.size", OptionKind.Choice, "50%", new[]
                {
                    C("50%", "tool.resize.half"), C("25%", "tool.resize.quarter"), C("75%", "tool.resize.threeQuarters"),
                    C("long:3840", "tool.resize.3840"), C("long:2048", "tool.resize.2048"), C("long:1280", "tool.resize.1280"),
                    C("long:1024", "tool.resize.1024"), C("long:512", "tool.resize.512"), C("custom", "tool.resize.custom"),
                }), new OptionField("custom", "tool.resize.customLong", OptionKind.Number, "1600", Min: 16, Max: 16000, VisibleWhen: ("size", "custom")) }),
            new("crop", WheelMode.Tools, "tool.crop", Icons.Crop, Images, 30, Editor: EditorKind.Crop),
            new("rotate", WheelMode.Tools, "tool.rotate", Icons.ArrowRotateClockwise, f => Images(f) || Pdfs(f), 40, new[]
            {
                new OptionField("turn", "tool.rotate.how", OptionKind.Choice, "cw", new[]
                {
                    C("cw", "tool.rotate.cw"), C("ccw", "tool.rotate.ccw"), C("180", "tool.rotate.180"),
                    C("flipH", "tool.rotate.flipH"), C("flipV", "tool.rotate.flipV"),
                }),
            }),
            new("cutout", WheelMode.Tools, "tool.removeBackground", Icons.Wand, Images, 45),
            new("ocr", WheelMode.Tools, "tool.ocr", Icons.ScanText, ImagesOrPdfs, 47),
            new("copy-text", WheelMode.Tools, "tool.copyText", Icons.Copy, ImagesOrPdfs, 48),
            new("metadata", WheelMode.Tools, "tool.stripMetadata", Icons.LocationOff,
                f => FormatMatrix.AllOf(f, FileKind.Image, FileKind.Pdf)
                     && f.All(p => FormatMatrix.ImageFormat(p) is "jpg" or "png" or "webp" or "pdf"), 50),
            new("annotate", WheelMode.Tools, "tool.annotate", Icons.Pen, Images, 60, Editor: EditorKind.Annotate),
            new("redact", WheelMode.Tools, "tool.redact", Icons.EyeOff, Images, 70, Editor: EditorKind.Redact),
            new("background", WheelMode.Tools, "tool.background", Icons.ColorBackground, Images, 85, new[]
            {
                new OptionField("color", "tool.background.color", OptionKind.Choice, "#FFFFFF", new[]
                {
                    C("#FFFFFF", "color.white"), C("#000000", "color.black"), C("#D9A441", "color.gold"),
                    C("#2B5BD7", "color.lapis"), C("#2BB3A3", "color.turquoise"), C("custom", "color.custom"),
                }),
                new OptionField("hex", "color.hex", OptionKind.Text, "#F5F0E6", PlaceholderKey: "color.hex.placeholder", VisibleWhen: ("color", "custom")),
                new OptionField("padding", "tool.background.padding", OptionKind.Number, "0", Min: 0, Max: 50),
            }),
            new("mono", WheelMode.Tools, "tool.grayscale", Icons.CircleHalfFill, Images, 88),
            new("watermark", WheelMode.Tools, "tool.watermark", Icons.Signature, Images, 89, new[]
            {
                new OptionField("text", "tool.watermark.text", OptionKind.Text, "© Torlefen", PlaceholderKey: "tool.watermark.placeholder"),
                new OptionField("position", "tool.watermark.position", OptionKind.Choice, "br", new[]
                {
                    C("br", "position.bottomRight"), C("bl", "position.bottomLeft"), C("center", "position.center"), C("tile", "position.tile"),
                }),
            }),
            new("gif", WheelMode.Tools, "tool.makeGIF", Icons.Gif, f => f.Count >= 2 && Images(f), 90, new[]
            {
                new OptionField("delay", "tool.makeGIF.delay", OptionKind.Choice, "0.5", new[] { C("0.2", "tool.makeGIF.fast"), C("0.5", "tool.makeGIF.normal"), C("1.0", "tool.makeGIF.slow") }),
                new OptionField("size", "tool.makeGIF.size", OptionKind.Choice, "800", new[] { C("480", "tool.makeGIF.small"), C("800", "tool.makeGIF.medium"), C("1200", "tool.makeGIF.large") }),
            }),
            new("merge", WheelMode.Tools, "tool.mergePDF", Icons.Merge, f => f.Count >= 2 && ImagesOrPdfs(f) && f.Any(p => FormatMatrix.Kind(p) == FileKind.Pdf), 92),
            new("split", WheelMode.Tools, "tool.splitPDF", Icons.SplitVertical, Pdfs, 93, new[]
            {
                new OptionField("mode", "tool.splitPDF.mode", OptionKind.Choice, "each", new[] { C("each", "tool.splitPDF.each"), C("ranges", "tool.splitPDF.ranges") }),
                new OptionField("ranges", "tool.splitPDF.rangesField", OptionKind.Text, "1-2, 3-", PlaceholderKey: "tool.splitPDF.placeholder", VisibleWhen: ("mode", "ranges")),
            }),
            // media
            new("video-compress", WheelMode.Tools, "tool.compress", Icons.ArrowMinimize, f => FormatMatrix.All(f, FileKind.Video), 10,
                new[] { new OptionField("quality", "media.quality", OptionKind.Choice, "720", new[]
                {
                    C("1080", "media.q1080"), C("720", "media.q720"), C("480", "media.q480"),
                }) }),
            new("audio-compress", WheelMode.Tools, "tool.compress", Icons.ArrowMinimize, f => FormatMatrix.All(f, FileKind.Audio), 10,
                new[] { new OptionField("bitrate", "media.bitrate", OptionKind.Choice, "128", new[]
                {
                    C("192", "media.kbps192"), C("128", "media.kbps128"), C("96", "media.kbps96"),
                }) }),
            new("trim", WheelMode.Tools, "media.trim", Icons.Cut,
                f => f.Count == 1 && FormatMatrix.AllOf(f, FileKind.Video, FileKind.Audio), 20,
                new[]
                {
                    new OptionField("start", "media.start", OptionKind.Text, "0:00", PlaceholderKey: "media.time.placeholder"),
                    new OptionField("end", "media.end", OptionKind.Text, "", PlaceholderKey: "media.time.placeholder"),
                }),
            new("extract-audio", WheelMode.Tools, "media.extractAudio", Icons.MusicNote2, f => FormatMatrix.All(f, FileKind.Video), 30,
                new[] { new OptionField("format", "media.audioFormat", OptionKind.Choice, "m4a", new[]
                {
                    C("m4a", "media.m4a"), C("mp3", "media.mp3"),
                }) }),
            new("video-gif", WheelMode.Tools, "tool.makeGIF", Icons.Gif, f => f.Count == 1 && FormatMatrix.All(f, FileKind.Video), 40,
                new[]
                {
                    new OptionField("start", "media.start", OptionKind.Text, "0:00", PlaceholderKey: "media.time.placeholder"),
                    new OptionField("duration", "media.gifDuration", OptionKind.Choice, "4", new[]
                    {
                        C("2", "media.sec2"), C("4", "media.sec4"), C("8", "media.sec8"),
                    }),
                    new OptionField("size", "tool.makeGIF.size", OptionKind.Choice, "480", new[]
                    {
                        C("480", "tool.makeGIF.small"), C("800", "tool.makeGIF.medium"),
                    }),
                }),
            new("checksum", WheelMode.Tools, "tool.checksum", Icons.NumberSymbol, f => f.Count > 0, 950),
            new("rename", WheelMode.Tools, "tool.rename", Icons.Rename, f => f.Count >= 2, 940,
                new[]
                {
                    new OptionField("pattern", "tool.rename.pattern", OptionKind.Text, "{name}-{n}", PlaceholderKey: "tool.rename.placeholder"),
                    new OptionField("start", "tool.rename.start", OptionKind.Number, "1", Min: 0, Max: 99999),
                }),
            new("zip", WheelMode.Tools, "zip", Icons.FolderZip, f => f.Count > 0, 960),
            new("unzip", WheelMode.Tools, "unzip", Icons.FolderOpen, f => FormatMatrix.All(f, FileKind.Zip), 970),
            // Share ring
            new("share", WheelMode.Share, "share", Icons.Share, f => f.Count > 0, 10, AppHandled: true),
            new("nearby", WheelMode.Share, "nearby", Icons.PhoneLaptop, f => f.Count > 0, 20, AppHandled: true),
            new("copy-path", WheelMode.Share, "copy-path", Icons.Link, f => f.Count > 0, 30, AppHandled: true),
            new("quick-compress", WheelMode.Share, "tool.compress", Icons.ArrowMinimize, ImagesOrPdfs, 50),
            new("quick-compress-video", WheelMode.Share, "tool.compress", Icons.ArrowMinimize,
                f => FormatMatrix.All(f, FileKind.Video), 50),
        });
        // The array is the backing store for All and is never rebuilt.
        return list.ToArray();
    }

    /// <summary>
    /// Built once during type initialization, so adding an action means adding an entry in Build.
    /// </summary>
    public static IReadOnlyList<ToolAction> All { get; } = Build();

    /// <summary>Items for a mode that accept this selection, unless the user disabled them,
    /// with the personal petal order applied.</summary>
    public static IReadOnlyList<ToolAction> For(WheelMode mode, IReadOnlyList<string> files,
        ISet<string> disabled = null, ISet<string> favourites = null, IReadOnlyList<string> order = null)
    {
        // A null disabled set makes the test null != true, so nothing is excluded. An action is
        // left out only when the set actually contains its Id.
        var candidates = All.Where(a => a.Mode == mode && a.Accepts(files) && disabled?.Contains(a.Id) != true);
        // Apply only reorders; the filter above decides membership.
        return PetalOrdering.Apply(candidates, favourites, order);
    }
}

/// <summary>Personalization only changes position; it never removes an action that accepts the
/// current selection. Favourites move to the top in a stable order.</summary>
public static class PetalOrdering
{
    /// <summary>
    /// Returns a new array with the same actions. Ids in favourites or order that match no action
    /// are ignored.
    /// </summary>
    public static IReadOnlyList<ToolAction> Apply(IEnumerable<ToolAction> actions,
        ISet<string> favourites, IReadOnlyList<string> order)
    {
        // Maps each id in the saved order to its index, which becomes the second sort key.
        var position = new Dictionary<string, int>();
        if (order != null)
        {
            for (int i = 0; i < order.Count; i++)
            {
                // TryAdd keeps the first index when an id appears more than once in order, so a
                // later duplicate cannot move an action down.
                position.TryAdd(order[i], i);
            }
        }

        // Sort keys in priority: favourite or not, saved position, built-in Order, then ordinal
        // Id. OrderBy and ThenBy are stable. Example: with favourites {ocr} and order [crop,
        // compress], ocr comes first. Next come crop (position 0) and compress (position 1). All
        // other actions get position int.MaxValue and follow, sorted by Order. Because favourites
        // outrank position, a saved order cannot place a non-favourite above a favourite.
        return actions
            .OrderBy(a => favourites?.Contains(a.Id) == true ? 0 : 1)
            .ThenBy(a => position.TryGetValue(a.Id, out var p) ? p : int.MaxValue)
            .ThenBy(a => a.Order)
            .ThenBy(a => a.Id, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>Move one petal by delta; returns the new order of ids.</summary>
    public static List<string> Move(IReadOnlyList<ToolAction> current, string id, int delta)
    {
        // Works on the displayed ids, so the result lists every current petal and pins all of them
        // by position when passed back as order.
        var ids = current.Select(a => a.Id).ToList();
        int from = ids.IndexOf(id);
        // Clamping keeps the target index inside the list. Example: with [a, b, c, d], moving c by
        // -5 gives from 2 and Clamp(-3, 0, 3) = 0.
        int to = Math.Clamp(from + delta, 0, ids.Count - 1);
        // An unknown id, or a move that the clamp reduces to no change, returns the current id
        // list unmodified.
        if (from < 0 || from == to)
        {
            return ids;
        }

        // The id is removed before inserting, so to is an index in the shortened list. Example:
        // moving b by +1 in [a, b, c, d] gives [a, c, d], then inserting at 2 gives [a, c, b, d].
        ids.RemoveAt(from);
        ids.Insert(to, id);
        return ids;
    }
}
