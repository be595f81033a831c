/*
 * Produces a per-pixel foreground confidence map for a bitmap with an ONNX salient-object model,
 * and a copy of the bitmap whose background is made transparent. Mask squashes the image to a
 * 320×320 square and normalizes it into a 1×3×320×320 tensor. It runs the shared, lazily built
 * session, stretches the first output plane to 0–1 and resizes that plane back to the source size.
 * Cutout multiplies the source alpha by a remapped mask and rejects results with almost nothing
 * left opaque. The model file is located through ModelPath when the session is first needed.
 */
using SkiaSharp;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace QuameRix.Core;

/// <summary>
/// Foreground masks from the bundled u2netp salient-object model
/// (fully offline; ONNX Runtime). A cutout is the subject alone,
/// transparent around it.
/// </summary>
public static class BackgroundRemoval
{
    /// <summary>
    /// Model input edge. Images are squashed to this square whatever their aspect ratio, and the
    /// mask is stretched back by the same factors.
    /// </summary>
    private const int Side = 320;
    /// <summary>
    /// Per-channel offsets for R, G and B, applied after pixels are scaled to roughly 0–1. The
    /// index matches the channel loop in Mask.
    /// </summary>
    private static readonly float[] Mean = [0.485f, 0.456f, 0.406f];
    private static readonly float[] Std = [0.229f, 0.224f, 0.225f];

    /// Path to the bundled model. It ships inside the package next to
    /// the assemblies.
    public static string? ModelPath
    {
        get
        {
            // Roots are tried in order and the first one holding Models/u2netp.onnx wins. A null
            // directory name falls back to an empty root, which makes the candidate a relative
            // path.
            var roots = new[]
            {
                AppContext.BaseDirectory,
                Path.GetDirectoryName(typeof(BackgroundRemoval).Assembly.Location) ?? "",
            };
            foreach (var root in roots)
            {
                var candidate = Path.Combine(root, "Models", "u2netp.onnx");
                if (File.Exists(candidate))
                    return candidate;
            }
            return null;
        }
    }

    /// <summary>
    /// The session is built once, on the first Mask call, and then shared. Lazy's default mode
    /// caches a thrown exception, so a missing model makes every later call rethrow it, even if the
    /// file appears later.
    /// </summary>
    private static readonly Lazy<InferenceSession> Session = new(() =>
    {
        var path = ModelPath ?? throw new FileNotFoundException("Background-removal model is missing (Models/u2netp.onnx).");
        // Half the logical cores, at least one: 8 cores gives 4 threads, and 1 core gives Max(1,
        // 0) = 1.
        var options = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            IntraOpNumThreads = Math.Max(1, Environment.ProcessorCount / 2),
        };
        return new InferenceSession(path, options);
    });

    /// Salient-object mask for one bitmap: 0–1 per pixel at the
    /// bitmap's own size.
    public static float[] Mask(SKBitmap source)
    {
        // Unpremultiplied RGBA8888 guarantees the R, G, B, A byte order at 4 bytes per pixel that
        // both loops below index into.
        using var scaled = source.Resize(
            new SKImageInfo(Side, Side, SKColorType.Rgba8888, SKAlphaType.Unpremul),
            new SKSamplingOptions(SKCubicResampler.Mitchell))
            ?? throw new InvalidDataException("Cannot scale image");

        var pixels = scaled.GetPixelSpan();
        // Divides by the image's own brightest channel value instead of 255, so a dim image
        // peaking at 128 still reaches 1.0. The start value of 1 keeps the divisor nonzero, and
        // alpha is ignored.
        float peak = 1f;
        for (var i = 0; i < pixels.Length; i += 4)
            peak = Math.Max(peak, Math.Max(pixels[i], Math.Max(pixels[i + 1], pixels[i + 2])));
        var tensor = new DenseTensor<float>([1, 3, Side, Side]);
        for (var y = 0; y < Side; y++)
            for (var x = 0; x < Side; x++)
            {
                var offset = (y * Side + x) * 4;
                for (var channel = 0; channel < 3; channel++)
                    tensor[0, channel, y, x] = (pixels[offset + channel] / peak - Mean[channel]) / Std[channel];
            }

        var session = Session.Value;
        // The input name is taken from the first metadata key. The first output is read at [0, 0,
        // y, x] as a 320×320 saliency plane.
        using var output = session.Run([NamedOnnxValue.CreateFromTensor(session.InputMetadata.Keys.First(), tensor)]);
        var outTensor = output.First().AsTensor<float>();

        var raw = new float[Side * Side];
        var low = float.MaxValue;
        var high = float.MinValue;
        for (var y = 0; y < Side; y++)
            for (var x = 0; x < Side; x++)
            {
                var value = outTensor[0, 0, y, x];
                raw[y * Side + x] = value;
                low = Math.Min(low, value);
                high = Math.Max(high, value);
            }
        // Min–max stretch: the lowest output maps to 0 and the highest to 255. For a flat output
        // the 1e-6 floor avoids dividing by zero, and every pixel becomes 0.
        var range = Math.Max(1e-6f, high - low);

        // Gray8 holds one byte per pixel, so maskPixels[i] lines up with raw[i].
        using var mask = new SKBitmap(new SKImageInfo(Side, Side, SKColorType.Gray8, SKAlphaType.Opaque));
        var maskPixels = mask.GetPixelSpan();
        for (var i = 0; i < raw.Length; i++)
            maskPixels[i] = (byte)Math.Clamp((raw[i] - low) / range * 255f, 0f, 255f);

        // Bilinear upscale to the source dimensions. The returned array is row-major with one
        // value per source pixel.
        using var fullSize = mask.Resize(
            new SKImageInfo(source.Width, source.Height, SKColorType.Gray8, SKAlphaType.Opaque),
            new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None))
            ?? throw new InvalidDataException("Cannot scale mask");

        var full = fullSize.GetPixelSpan();
        var result = new float[full.Length];
        for (var i = 0; i < full.Length; i++)
            result[i] = full[i] / 255f;
        return result;
    }

    /// Mask → cutout bitmap: the subject with transparent background,
    /// soft edge retained.
    public static SKBitmap Cutout(SKBitmap source)
    {
        // mask[i] belongs to pixel i, whose RGBA bytes start at offset 4·i in output.
        var mask = Mask(source);
        var output = new SKBitmap(new SKImageInfo(source.Width, source.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        // Copies the source into straight-alpha RGBA whatever its original color type, so byte
        // offset+3 is plain alpha.
        using (var pixmap = source.PeekPixels())
            pixmap.ReadPixels(output.Info, output.GetPixels(), output.RowBytes, 0, 0);

        var pixels = output.GetPixelSpan();
        var kept = 0;
        for (int index = 0, offset = 0; index < mask.Length; index++, offset += 4)
        {
            // Hard-clean: confidence below 0.1 falls to 0,
            // above 0.9 becomes 1.
            var alpha = Math.Clamp((mask[index] - 0.1f) / 0.8f, 0f, 1f);
            // Scales the existing alpha, so pixels that were already transparent stay transparent.
            // Mask 0.5 gives (0.5 − 0.1) / 0.8 = 0.5, and alpha 255 × 0.5 = 127.5 rounds to even,
            // giving 128.
            pixels[offset + 3] = (byte)Math.Round(pixels[offset + 3] * alpha);
            // Only alpha above 128 counts toward the kept total.
            if (pixels[offset + 3] > 0x80)
                kept++;
        }
        // Requires at least 0.2% of pixels to be kept: a 1000×1000 image needs 2000. Below 500
        // pixels the integer threshold is 0 and this never throws. The bitmap is disposed before
        // throwing.
        if (kept < mask.Length / 500)
        {
            output.Dispose();
            throw new InvalidDataException("no-subject");
        }
        return output;
    }
}
