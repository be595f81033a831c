namespace QuameRix.Core;

/// <summary>
/// The download categories by file extension, and the folder each one is saved into when
/// category folders are on. Anything unrecognised is General.
/// </summary>
public static class Categories
{
    private static readonly string[] Programs =
        [".exe", ".msi", ".msix", ".msixbundle", ".appx", ".appxbundle", ".bat", ".cmd", ".apk", ".dmg", ".pkg", ".deb", ".rpm", ".appimage"];

    private static readonly string[] Compressed = [".rar", ".7z", ".tar", ".gz", ".tgz", ".bz2", ".xz", ".zst", ".cab", ".iso"];

    private static readonly string[] Documents = [".doc", ".xls", ".xlsx", ".ppt", ".pptx", ".odp", ".ods", ".csv", ".epub"];

    /// <summary>
    /// The media, image, PDF, document and zip extensions the converters know decide first;
    /// a file name, a path or a link's path all work, since only the extension is read.
    /// </summary>
    public static Category Of(string fileNameOrPath)
    {
        var extension = Path.GetExtension(fileNameOrPath).ToLowerInvariant();
        return FormatMatrix.Kind(fileNameOrPath) switch
        {
            FileKind.Image => Category.Images,
            FileKind.Video => Category.Video,
            FileKind.Audio => Category.Music,
            FileKind.Pdf or FileKind.Document => Category.Documents,
            FileKind.Zip => Category.Compressed,
            _ when Programs.Contains(extension) => Category.Programs,
            _ when Compressed.Contains(extension) => Category.Compressed,
            _ when Documents.Contains(extension) => Category.Documents,
            _ => Category.General,
        };
    }

    /// <summary>The folder name is the category's English name, as the dm.cat.* keys give it.</summary>
    public static string Folder(Category category) => Strings.Get("dm.cat." + category, "en");
}
