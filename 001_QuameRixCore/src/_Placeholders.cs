// TEMPORARY placeholders so the tree compiles while the real classes are written. Never lands.
using SkiaSharp;
namespace QuameRix.Core;
public static class GifEncoder { public static void Write(IReadOnlyList<SKBitmap> f, Stream o, int d, int m, bool l) => throw new NotImplementedException(); }
public static class BmpCodec { public static void Write(SKBitmap b, Stream o) => throw new NotImplementedException(); public static SKBitmap Unpremul(SKBitmap b) => throw new NotImplementedException(); }
public static class IcoCodec { public static void Write(SKBitmap b, Stream o) => throw new NotImplementedException(); }
