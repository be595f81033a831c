using System.Runtime.InteropServices.WindowsRuntime;
using QuameRix.Core;
using SkiaSharp;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace QuameRix.Win;

/// <summary>Text recognition through the in-box Windows OCR (Windows.Media.Ocr).</summary>
internal sealed class WindowsOcrEngine : IOcrEngine
{
    /// <summary>The installed recognizer languages as tags ("en-US", "ar-SA"); OcrPicker chooses among them.</summary>
    public IReadOnlyList<string> Languages => OcrEngine.AvailableRecognizerLanguages.Select(l => l.LanguageTag).ToArray();

    /// <summary>The recognised lines, joined with "\n".</summary>
    public async Task<string> RecognizeAsync(SKBitmap image, string language, CancellationToken cancellationToken)
    {
        // The language comes from Languages, so a recognizer exists for it.
        OcrEngine engine = OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language(language));
        // The recognizer is fed premultiplied BGRA pixels, as WicImageCodec feeds its encoder.
        using var source = image.Copy(SKColorType.Bgra8888)
            ?? throw new InvalidDataException("Cannot read pixels");
        using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(source.Bytes.AsBuffer(), BitmapPixelFormat.Bgra8,
            source.Width, source.Height, BitmapAlphaMode.Premultiplied);
        OcrResult result = await engine.RecognizeAsync(bitmap).AsTask(cancellationToken);
        return string.Join("\n", result.Lines.Select(line => line.Text));
    }
}
