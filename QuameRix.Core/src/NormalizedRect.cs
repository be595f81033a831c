using System.Globalization;
using SkiaSharp;

namespace QuameRix.Core;

/// <summary>
/// A rectangle in 0–1 page space, origin top-left.
/// </summary>
public readonly record struct NormalizedRect(double X, double Y, double W, double H)
{
 /// <summary>
 /// Parses "x,y,w,h".  Null when anything is missing or zero-sized, which is
 /// how "no marker" is expressed throughout.
 /// </summary>
 public static NormalizedRect? Parse(string? s)
 {
  var v = (s ?? "").Split(',')
   .Select(p => double.TryParse(p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : double.NaN)
   .ToArray();
  if (v.Length != 4 || v.Any(double.IsNaN)) return null;
  // Values are clamped into the page, and width and height are cut so the rectangle cannot extend
  // past 1.
  double x = Math.Clamp(v[0], 0, 1), y = Math.Clamp(v[1], 0, 1);
  double w = Math.Clamp(v[2], 0, 1 - x), h = Math.Clamp(v[3], 0, 1 - y);
  // A zero-sized result becomes null, the same as unparsable input.
  return w <= 0 || h <= 0 ? null : new NormalizedRect(x, y, w, h);
 }

 /// <summary>
 /// Invariant culture keeps the comma separator unambiguous; five decimals keep the text
 /// round-trippable by Parse to that precision.
 /// </summary>
 public override string ToString() =>
  FormattableString.Invariant($"{X:0.#####},{Y:0.#####},{W:0.#####},{H:0.#####}");

 /// <summary>The rectangle in pixels of a page this size.</summary>
 public SKRectI Pixels(int width, int height)
 {
  // Each side is at least one pixel, clipped to the page edge, so a tiny rectangle still covers a
  // pixel.
  int x0 = (int)Math.Round(X * width), y0 = (int)Math.Round(Y * height);
  return new SKRectI(x0, y0,
   Math.Min(width, x0 + Math.Max(1, (int)Math.Round(W * width))),
   Math.Min(height, y0 + Math.Max(1, (int)Math.Round(H * height))));
 }
}
