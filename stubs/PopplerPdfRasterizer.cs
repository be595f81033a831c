// Stands in for Windows.Data.Pdf (the Windows host's PDF rasterizer): hands on to Debian's
// pdfinfo and pdftoppm from poppler-utils.
using System.Globalization;
using QuameRix.Core;
using SkiaSharp;

namespace QuameRix.Stubs;

/// <summary>
/// Pages are rendered at pdftoppm's 150 dpi and shrunk when their long side exceeds maxEdge.
/// </summary>
public sealed class PopplerPdfRasterizer : IPdfRasterizer
{
    public async Task<int> PageCountAsync(string source, CancellationToken cancellationToken)
    {
        var info = await Tool.RunAsync("pdfinfo", [source], cancellationToken);
        var line = info.Split('\n').First(l => l.StartsWith("Pages:"));
        return int.Parse(line[6..].Trim(), CultureInfo.InvariantCulture);
    }

    public async Task<SKBitmap> RenderPageAsync(string source, int index, int maxEdge, CancellationToken cancellationToken)
    {
        var prefix = Path.Combine(Path.GetTempPath(), "quamerix-page-" + Guid.NewGuid().ToString("N"));
        var page = (index + 1).ToString(CultureInfo.InvariantCulture);
        try
        {
            await Tool.RunAsync("pdftoppm", ["-f", page, "-l", page, "-png", "-singlefile", source, prefix],
                cancellationToken);
            var bitmap = SKBitmap.Decode(prefix + ".png");
            var scale = maxEdge / (double)Math.Max(bitmap.Width, bitmap.Height);
            if (scale >= 1) return bitmap;
            using (bitmap)
                return bitmap.Resize(new SKImageInfo(Math.Max(1, (int)(bitmap.Width * scale)),
                    Math.Max(1, (int)(bitmap.Height * scale))), new SKSamplingOptions(SKFilterMode.Linear));
        }
        finally
        {
            File.Delete(prefix + ".png");
        }
    }
}
