using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuameRix.Core;

/// <summary>
/// A marking drawn over a page, carried as plain JSON.  <see cref="Points"/>
/// holds the coordinate pairs the shape needs.
/// </summary>
public sealed record Annotation(
 [property: JsonPropertyName("kind")]  string Kind,
 [property: JsonPropertyName("points")] double[][] Points,
 [property: JsonPropertyName("color")] string? Color,
 [property: JsonPropertyName("width")] double Width,
 [property: JsonPropertyName("text")]  string? Text = null)
{
 /// <summary>Every kind an annotation may have.</summary>
 public static readonly string[] Kinds =
  { "rect", "ellipse", "arrow", "pen", "text", "highlight" };

 /// <summary>Parses a JSON array of shapes, dropping unknown kinds and shapes without points.</summary>
 public static IReadOnlyList<Annotation> ParseList(string? json)
 {
  if (string.IsNullOrWhiteSpace(json)) return Array.Empty<Annotation>();
  try
  {
   // Property names must match the lower-case JSON names given by the attributes.
   var all = JsonSerializer.Deserialize<Annotation[]>(json);
   // Kind matching is case-sensitive; any name not in Kinds drops the shape.
   return all?.Where(a => Kinds.Contains(a.Kind) && a.Points is { Length: > 0 }).ToArray()
          ?? Array.Empty<Annotation>();
  }
  catch (JsonException) { return Array.Empty<Annotation>(); }
 }

 /// <summary>The compact JSON form of a list of shapes.</summary>
 public static string ToJson(IEnumerable<Annotation> shapes) =>
  JsonSerializer.Serialize(shapes.ToArray());
}
