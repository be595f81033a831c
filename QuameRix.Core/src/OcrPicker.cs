/*
 * Runs OCR once per wanted installed language, Arabic first and then English. It scores each
 * result by counting letters of that language's script and returns the best-scoring text, trimmed,
 * with ties going to the earlier language.
 */
namespace QuameRix.Core;

using SkiaSharp;

/// Wanted-first language selection. Arabic wins every text-quality tie.
public static class OcrPicker
{
    public static readonly string[] Wanted = ["ar", "en"];

    /// <summary>
    /// Keeps Wanted order and matches exact codes or regional variants case-insensitively. For
    /// example, installed en-US, fr, ar-SA gives ar-SA, en-US; absent languages are skipped.
    /// </summary>
    public static IReadOnlyList<string> Choose(IReadOnlyList<string> installed) =>
        Wanted.Select(w => installed.FirstOrDefault(l => l.Equals(w, StringComparison.OrdinalIgnoreCase)
            || l.StartsWith(w + "-", StringComparison.OrdinalIgnoreCase))).OfType<string>().ToArray();

    public static int Score(string text, string language)
    {
        bool arabic = language.StartsWith("ar", StringComparison.OrdinalIgnoreCase);
        // Arabic readings count Arabic-block characters; any other language counts ASCII letters
        // only.
        return text.Count(c => arabic
            ? c is >= '\u0600' and <= '\u06FF' or >= '\u0750' and <= '\u077F' or >= '\uFB50' and <= '\uFEFF'
            : char.IsAsciiLetter(c));
    }

    public static string Pick(IReadOnlyList<(string Lang, string Text)> readings)
    {
        if (readings.Count == 0) return "";
        var best = readings[0]; int score = Score(best.Text, best.Lang);
        foreach (var r in readings.Skip(1))
        {
            int s = Score(r.Text, r.Lang);
            if (s > score) (best, score) = (r, s); // strict > keeps the first (wanted) on ties
        }
        return best.Text.Trim();
    }

    public static async Task<string> RecognizeAsync(IOcrEngine engine, SKBitmap image, CancellationToken token)
    {
        var langs = Choose(engine.Languages);
        if (langs.Count == 0) throw new ActionException("ocr-no-language");
        var readings = new List<(string, string)>();
        // Languages are recognized one after another, each awaited before the next starts.
        foreach (string l in langs) readings.Add((l, await engine.RecognizeAsync(image, l, token)));
        return Pick(readings);
    }
}
