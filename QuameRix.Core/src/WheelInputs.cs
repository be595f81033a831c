namespace QuameRix.Core;

/// The same window, again and again, with an input to decide what it looks like:
/// which mode, which kind of file. The samples below are the whole matrix.
public static class WheelInputs
{
    public static readonly IReadOnlyDictionary<string, WheelPayload> Samples = new Dictionary<string, WheelPayload>
    {
        ["image"] = WheelPayload.ForFiles("photo.jpg"),
        ["many images"] = WheelPayload.ForFiles("a.png", "b.jpg", "c.webp"),
        ["pdf"] = WheelPayload.ForFiles("report.pdf"),
        ["many pdfs"] = WheelPayload.ForFiles("a.pdf", "b.pdf"),
        ["doc"] = WheelPayload.ForFiles("letter.docx"),
        ["audio"] = WheelPayload.ForFiles("song.mp3"),
        ["video"] = WheelPayload.ForFiles("clip.mp4"),
        ["archive"] = WheelPayload.ForFiles("bundle.zip"),
        ["mixed"] = WheelPayload.ForFiles("photo.jpg", "report.pdf"),
        ["unknown"] = WheelPayload.ForFiles("data.xyz"),
        ["url"] = WheelPayload.ForLink("https://www.youtube.com/watch?v=jNQXAC9IVRw"),
    };

    /// The download runner. When null, the capture still renders a window full of
    /// payloads — just not their actions.
    public static Func<string, IReadOnlyList<ToolAction>>? Resolver { get; set; } = DownloadActions.For;

    /// <summary>
    /// Throws for a key that is not in Samples.
    /// </summary>
    public static IReadOnlyList<ToolAction> Actions(string input, WheelMode mode)
    {
        var payload = Samples[input];
        // Links only have actions in Download mode, and files never do; with no Resolver a link
        // yields none.
        if (payload.IsLink)
            return mode == WheelMode.Download ? (Resolver?.Invoke(payload.Link) ?? Array.Empty<ToolAction>()) : Array.Empty<ToolAction>();
        return mode switch
        {
            WheelMode.Download => Array.Empty<ToolAction>(),
            _ => ActionRegistry.For(mode, payload.Files),
        };
    }

    /// The petal's label in the given language; upper-cased except in Arabic.
    public static string Label(ToolAction action, string language)
    {
        var text = Strings.Get(action.Label, language);
        // Casing uses the invariant culture, so the result does not depend on the machine's
        // locale.
        return language == "ar" ? text : text.ToUpperInvariant();
    }
}
