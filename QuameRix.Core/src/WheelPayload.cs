namespace QuameRix.Core;

/// <summary>
/// تدفّق الملفات إلى النافذة المنزلقة: إمّا قائمة ملفات محليّة، أو
/// رابط.
/// </summary>
public sealed record WheelPayload(IReadOnlyList<string> Files, string? Link = null)
{
    /// <summary>
    /// Link and file list are exclusive by construction: ForLink leaves Files empty, so a link
    /// payload always reports zero bytes.
    /// </summary>
    public bool IsLink => Link is not null;

    public static WheelPayload ForFiles(params IEnumerable<string> files) =>
        new(files.ToArray(), null);

    public static WheelPayload ForLink(string link) =>
        new(Array.Empty<string>(), link);

    /// <summary>
    /// متساويان إذا أشارا إلى الملفات ذاتها بالترتيب ذاته (الترتيب
    /// معنويّ — الشاشة ترسم قائمة مرقّمة بالترتيب ذاته، فإعادة ترتيب
    /// فقط تُعدّ تغييراً فعلياً) حسب المسار بغضّ النظر عن حالة
    /// الأحرف (Windows)، والرابط ذاته إن كان المدخل رابطاً.
    /// </summary>
    public bool SameAs(WheelPayload other)
    {
        // Link compares ordinally and exactly, while file paths below ignore case; two payloads
        // with differently cased links are different.
        if (Link != other.Link || Files.Count != other.Files.Count)
        {
            return false;
        }
        // Zip is safe here only because the counts were checked equal above; otherwise extra
        // trailing files would be silently ignored.
        return Files.Zip(other.Files).All(p =>
            string.Equals(p.First, p.Second, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// إجمالي الحجم بالبايت للعرض فقط (سطر الحجم تحت القائمة).
    /// الملفات المحذوفة/المنقولة أو غير المتاحة تُتجاهل بصمت.
    /// </summary>
    public long TotalBytes()
    {
        var sum = 0L;
        foreach (var f in Files)
        {
            try
            {
                // A missing file throws FileNotFoundException, which is an IOException, so it is
                // skipped like any unreadable file.
                sum += new FileInfo(f).Length;
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        return sum;
    }
}
