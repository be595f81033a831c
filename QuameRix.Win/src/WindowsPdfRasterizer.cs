using QuameRix.Core;
using SkiaSharp;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace QuameRix.Win;

/// <summary>PDF pages through the in-box Windows renderer (Windows.Data.Pdf), for PDF to images and OCR.</summary>
internal sealed class WindowsPdfRasterizer : IPdfRasterizer
{
    public async Task<int> PageCountAsync(string source, CancellationToken cancellationToken)
        => (int)(await OpenAsync(source)).PageCount;

    public async Task<SKBitmap> RenderPageAsync(string source, int index, int maxEdge, CancellationToken cancellationToken)
    {
        PdfDocument document = await OpenAsync(source);
        using PdfPage page = document.GetPage((uint)index);
        // The page size is in 96-dpi units and already counts the page's rotation. Pages render
        // at 150 dpi, shrunk only when the long side would pass maxEdge: a Letter page gives
        // 1275x1650.
        double scale = Math.Min(150 / 96.0, maxEdge / Math.Max(page.Size.Width, page.Size.Height));
        var options = new PdfPageRenderOptions
        {
            DestinationWidth = (uint)Math.Max(1, Math.Round(page.Size.Width * scale)),
            DestinationHeight = (uint)Math.Max(1, Math.Round(page.Size.Height * scale)),
        };
        using var stream = new InMemoryRandomAccessStream();
        await page.RenderToStreamAsync(stream, options).AsTask(cancellationToken);
        return SKBitmap.Decode(await WicImageCodec.ReadAllAsync(stream))
            ?? throw new InvalidDataException("Cannot decode image");
    }

    private static async Task<PdfDocument> OpenAsync(string source)
    {
        StorageFile file = await StorageFile.GetFileFromPathAsync(source);
        return await PdfDocument.LoadFromFileAsync(file);
    }
}
