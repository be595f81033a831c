/*
 * Round-trips a PNG to HEIC or AVIF and back to PNG through the HeifImageCodec from the stubs,
 * checking that the size and the four quarter colours survive.
 */
using QuameRix.Stubs;
using SkiaSharp;

namespace QuameRix.Tests;

/// <summary>HEIC and AVIF conversions, over the stand-in for the Windows image codec.</summary>
[Collection("media")]
public sealed class HeifJobTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the shared static Platform.ImageCodec is set
    /// before every test and cleared in Dispose. The media collection keeps tests that touch it
    /// from running in parallel.
    /// </summary>
    public HeifJobTests() => Platform.ImageCodec = new HeifImageCodec();

    public void Dispose() => Platform.ImageCodec = null;

    static async Task<string> RunOne(string id, string input) =>
        Assert.Single((await new FileProcessor().RunAsync(id, [input], new OutputNaming())).Outputs);

    [Theory]
    [InlineData("heic")]
    [InlineData("avif")]
    public async Task Png_converts_to_the_format_and_reads_back_as_png(string to)
    {
        using var dir = new TempDir();
        var output = await RunOne("convert." + to, Inputs.Image(dir.File("a.png")));
        Assert.Equal(dir.File($"a (converted).{to}"), output);

        using var image = SKBitmap.Decode(await RunOne("convert.png", output));
        Assert.Equal((40, 30), (image.Width, image.Height));
        foreach (var (expected, actual) in Inputs.Quarters.Zip(ImageJobTests.Quarters(image))) ImageJobTests.Near(expected, actual);
    }
}
