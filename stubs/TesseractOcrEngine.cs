// Stands in for Windows OCR (Windows.Media.Ocr on the Windows host): hands on to Debian's
// tesseract with its eng and ara language data.
using QuameRix.Core;
using SkiaSharp;

namespace QuameRix.Stubs;

/// <summary>
/// Languages are tesseract's installed ones under the tags OcrPicker chooses among ("en", "ar");
/// any other tesseract language keeps its own name. Arabic is read with ara+eng, so Latin text
/// read in Arabic comes back as Latin letters rather than as Arabic-looking noise.
/// </summary>
public sealed class TesseractOcrEngine : IOcrEngine
{
    private static readonly Dictionary<string, string> Tags = new() { ["eng"] = "en", ["ara"] = "ar" };

    private readonly Lazy<IReadOnlyList<string>> languages = new(() =>
        Tool.RunAsync("tesseract", ["--list-langs"], CancellationToken.None).GetAwaiter().GetResult()
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Skip(1).Select(l => Tags.GetValueOrDefault(l, l)).ToArray());

    public IReadOnlyList<string> Languages => languages.Value;

    public async Task<string> RecognizeAsync(SKBitmap image, string language, CancellationToken cancellationToken)
    {
        var file = Path.Combine(Path.GetTempPath(), "quamerix-ocr-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            using (var stream = File.Create(file))
                image.Encode(stream, SKEncodedImageFormat.Png, 100);
            var code = language == "ar" ? "ara+eng" : Tags.FirstOrDefault(t => t.Value == language).Key ?? language;
            var text = await Tool.RunAsync("tesseract", [file, "stdout", "-l", code], cancellationToken);
            return string.Join("\n", text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
        finally
        {
            File.Delete(file);
        }
    }
}
