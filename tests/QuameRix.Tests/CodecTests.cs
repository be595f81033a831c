using System.Text;
using SkiaSharp;

namespace QuameRix.Tests;

public class CodecTests
{
    /// <summary>Left half opaque red, right half transparent.</summary>
    private static SKBitmap Half(int width, int height)
    {
        // A new SKBitmap's pixels are not cleared, so Erase makes the right half transparent
        // whatever the fresh memory held.
        var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.Transparent);
        using var canvas = new SKCanvas(bitmap);
        using var red = new SKPaint { Color = SKColors.Red };
        canvas.DrawRect(0, 0, width / 2f, height, red);
        return bitmap;
    }

    /// <summary>
    /// ICO output is capped at 256 on the long side: the 600 × 300 source reads back as 256 × 128,
    /// while 40 × 20 keeps its size.
    /// </summary>
    [Theory]
    [InlineData("bmp", 300, 300)]
    [InlineData("ico", 600, 256)]
    [InlineData("ico", 40, 40)]
    [InlineData("gif", 300, 300)]
    public void Encode_reads_back_with_size_colour_and_transparency(string format, int width, int expected)
    {
        using var source = Half(width, width / 2);
        using var stream = new MemoryStream();
        Imaging.Encode(source, format, 90, stream);
        using var decoded = SKBitmap.Decode(stream.ToArray());
        Assert.Equal((expected, expected / 2), (decoded.Width, decoded.Height));
        // A quarter of the width lies in the red half and three quarters in the transparent half.
        // At 256 wide these are x = 64 and x = 192.
        Assert.Equal(SKColors.Red, decoded.GetPixel(expected / 4, expected / 4));
        Assert.Equal(0, decoded.GetPixel(expected * 3 / 4, expected / 4).Alpha);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Gif_holds_every_frame_with_delay_loop_and_fitted_size(bool loop)
    {
        using var big = Half(400, 200);
        using var small = Half(60, 30);
        using var stream = new MemoryStream();
        // A delay of 25 reads back as 250 ms, so the delay is in hundredths of a second, as GIF
        // stores it. 100 is the longest side allowed.
        GifEncoder.Write([big, small], stream, 25, 100, loop);
        var bytes = stream.ToArray();
        Assert.Equal("GIF89a", Encoding.ASCII.GetString(bytes, 0, 6));
        Assert.Equal(loop, Encoding.ASCII.GetString(bytes).Contains("NETSCAPE2.0"));
        using var codec = SKCodec.Create(new MemoryStream(bytes));
        Assert.Equal(2, codec.FrameCount);
        // -1 is Skia's count for endless repetition; without the NETSCAPE2.0 block the count is 0.
        Assert.Equal(loop ? -1 : 0, codec.RepetitionCount);
        Assert.All(codec.FrameInfo, frame => Assert.Equal(250, frame.Duration));
        // The first frame is scaled down to 100 on its long side; the second is not scaled up but
        // centred on the screen.
        Assert.Equal(new SKSizeI(100, 50), codec.Info.Size);
        // The 60 × 30 frame sits on the 100 × 50 screen at (100 - 60) / 2 = 20 and (50 - 30) / 2 =
        // 10, so it spans 20..80 by 10..40.
        Assert.Equal(new SKRectI(20, 10, 80, 40), codec.FrameInfo[1].FrameRect);
    }

    [Fact]
    public void Gif_lzw_round_trips_a_busy_image()
    {
        // 200 colours the palette can hold exactly, scattered so the LZW table fills and clears
        // many times over.
        var random = new Random(7);
        using var source = new SKBitmap(300, 200);
        for (var y = 0; y < 200; y++)
            for (var x = 0; x < 300; x++)
            {
                var c = random.Next(200);
                // Red runs 0..248 and green 0..48 (c / 32 is at most 6), with blue fixed. The 200
                // colours are all distinct, so a 256-entry palette keeps them exactly.
                source.SetPixel(x, y, new SKColor((byte)(c % 32 * 8), (byte)(c / 32 * 8), 64));
            }
        using var stream = new MemoryStream();
        // A limit of 300 equals the width, so nothing is scaled and pixels can be compared one to
        // one.
        GifEncoder.Write([source], stream, 0, 300, false);
        using var decoded = SKBitmap.Decode(stream.ToArray());
        for (var y = 0; y < 200; y++)
            for (var x = 0; x < 300; x++)
                Assert.Equal(source.GetPixel(x, y), decoded.GetPixel(x, y));
    }
}
