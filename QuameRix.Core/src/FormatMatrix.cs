/*
 * Classifies files by extension into a FileKind and works out which conversion formats a selection
 * can offer, plus a display label and glyph per format. Targets takes the first file's kind,
 * requires all files to share it, and picks that kind's output list. It then drops formats the
 * files are already in, using ImageFormat to fold extension aliases.
 */
namespace QuameRix.Core;

public static class FormatMatrix
{
    public static readonly string[] ImageInputs =
        [".png", ".jpg", ".jpeg", ".jfif", ".webp", ".bmp", ".gif", ".tif", ".tiff", ".ico", ".heic", ".heif", ".avif"];

    public static readonly string[] ImageOutputs =
        ["jpg", "png", "webp", "heic", "avif", "tiff", "gif", "bmp", "ico", "pdf"];

    public static readonly string[] PdfOutputs =
        ["jpg", "png", "webp", "txt", "docx", "html", "md"];

    /// <summary>
    /// Union of all output lists; Distinct keeps first occurrences, so order runs image, PDF,
    /// document, video, then audio.
    /// </summary>
    public static readonly string[] AllTargets = [
        .. ImageOutputs.Concat(PdfOutputs).Concat(Documents.Outputs)
            .Concat(MediaFormats.VideoOutputs).Concat(MediaFormats.AudioOutputs).Distinct()
    ];

    public static FileKind Kind(string path)
    {
        // GetExtension keeps the leading dot, which is why ImageInputs hold dotted names while the
        // output lists do not.
        string e = Path.GetExtension(path).ToLowerInvariant();
        // Arms are tried in order, so an extension listed for both audio and video is classed as
        // Audio.
        return e switch
        {
            ".pdf" => FileKind.Pdf,
            ".zip" => FileKind.Zip,
            _ when ImageInputs.Contains(e) => FileKind.Image,
            _ when Documents.Inputs.Contains(e) => FileKind.Document,
            _ when MediaFormats.AudioInputs.Contains(e) => FileKind.Audio,
            _ when MediaFormats.VideoInputs.Contains(e) => FileKind.Video,
            _ => FileKind.Other
        };
    }

    /// <summary>
    /// An empty list gives false instead of the vacuous true of All.
    /// </summary>
    public static bool All(IReadOnlyList<string> files, FileKind kind) =>
        files.Count > 0 && files.All(f => Kind(f) == kind);

    public static bool AllOf(IReadOnlyList<string> files, params FileKind[] kinds) =>
        files.Count > 0 && files.All(f => kinds.Contains(Kind(f)));

    /// Canonical target name (`jpg`, not `jpeg`); shared with the converter routing.
    public static string ImageFormat(string path) =>
        Path.GetExtension(path).TrimStart('.').ToLowerInvariant() switch
        {
            "jpeg" or "jfif" => "jpg",
            "tif" => "tiff",
            "heif" => "heic",
            "htm" => "html",
            "markdown" => "md",
            string other => other
        };

    public static IReadOnlyList<string> Targets(IReadOnlyList<string> files)
    {
        if (files.Count == 0)
            return Array.Empty<string>();

        // Mixed kinds yield no targets: with a.png and b.pdf the first file sets Image, All fails
        // on b.pdf, and the result is empty.
        FileKind kind = Kind(files[0]);
        if (!All(files, kind))
            return Array.Empty<string>();

        // HEIC and AVIF are kept only when Platform.ImageCodec exists and reports it can encode
        // them. Video gets the audio outputs as well, minus flac.
        IEnumerable<string> targets = kind switch
        {
            FileKind.Image => ImageOutputs.Where(t => t is not ("heic" or "avif")
                                                      || (Platform.ImageCodec?.CanEncode(t) ?? false)),
            FileKind.Pdf => PdfOutputs,
            FileKind.Document => Documents.Outputs,
            FileKind.Video =>
            [..
                MediaFormats.VideoOutputs,
                ..MediaFormats.AudioOutputs.Where(a => a != "flac")
            ],
            FileKind.Audio => MediaFormats.AudioOutputs,
            _ => Array.Empty<string>()
        };

        // Same-format rewrites are no-ops, except turning images into a PDF.
        return targets
            .Where(t => (kind == FileKind.Image && t == "pdf")
                        || files.Any(f => ImageFormat(f) != t))
            .ToArray();
    }

    /// <summary>
    /// Other formats are uppercased, so png becomes PNG.
    /// </summary>
    public static string Label(string format) => format switch
    {
        "docx" => "WORD",
        "txt" => "TEXT",
        "md" => "MARKDOWN",
        "jpg" => "JPG",
        _ => format.ToUpperInvariant()
    };

    /// File-type glyph for a convert target — the single gesture, drawn.
    public static string Icon(string format) => format switch
    {
        "pdf" => Icons.DocumentPdf,
        "docx" => Icons.Document,
        "txt" => Icons.DocumentText,
        "html" => Icons.Code,
        "md" => Icons.TextT,
        "rtf" => Icons.DocumentOnePage,
        "mp4" => Icons.Video,
        "mp3" or "m4a" or "wav" or "flac" => Icons.MusicNote2,
        "gif" => Icons.Gif,
        "ico" => Icons.Apps,
        _ => Icons.Image
    };
}
