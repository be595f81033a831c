using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;

namespace QuameRix.Tests;

/// <summary>Small input files the tests write themselves.</summary>
static class Inputs
{
    /// <summary>The image's quarter colours: top-left, top-right, bottom-left, bottom-right.</summary>
    public static readonly SKColor[] Quarters = [SKColors.Red, SKColors.Lime, SKColors.Blue, SKColors.Yellow];

    /// <summary>Writes a png, jpg or webp (by extension) in the four Quarters colours at the given alpha.</summary>
    public static string Image(string path, int width = 40, int height = 30, byte alpha = 255)
    {
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            for (var q = 0; q < 4; q++)
            {
                using var paint = new SKPaint { Color = Quarters[q].WithAlpha(alpha) };
                canvas.DrawRect(q % 2 * width / 2f, q / 2 * height / 2f, width / 2f, height / 2f, paint);
            }
        }
        var format = Path.GetExtension(path) switch
        {
            ".jpg" => SKEncodedImageFormat.Jpeg,
            ".webp" => SKEncodedImageFormat.Webp,
            _ => SKEncodedImageFormat.Png,
        };
        using var data = bitmap.Encode(format, 90);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    /// <summary>Writes a PDF whose page i (from 0) is 100 + 10·i points wide, so order shows in the widths.</summary>
    public static string Pdf(string path, int pages, string? title = null)
    {
        using var document = new PdfDocument();
        if (title is not null) document.Info.Title = title;
        for (var i = 0; i < pages; i++)
        {
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(100 + 10 * i);
            page.Height = XUnit.FromPoint(100);
            using var graphics = XGraphics.FromPdfPage(page);
            graphics.DrawRectangle(XBrushes.Blue, 10, 10, 50, 50);
        }
        document.Save(path);
        return path;
    }
}
