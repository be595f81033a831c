using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;
using Drawing = System.Drawing;

namespace QuameRix.Win;

/// <summary>A blurred screen capture behind the wheel. Built with SkiaSharp.</summary>
internal sealed class GlassBackdrop
{
    /// <summary>
    /// Both the blurred image and the sampling buffer are a quarter of the captured size on each
    /// axis, so every physical-pixel coordinate is divided by this before use.
    /// </summary>
    private const int Downscale = 4;

    public BitmapSource Image { get; }
    public Int32Rect Bounds { get; }        // Physical pixels on screen
    /// <summary>
    /// Rows are packed with no padding: the byte offset of pixel (i, j) is (j * width + i) * 4.
    /// </summary>
    private readonly byte[] pixels;         // BGRA at reduced scale
    private readonly int width, height;

    private GlassBackdrop(BitmapSource image, Int32Rect bounds, byte[] pixels, int width, int height)
    {
        Image = image; Bounds = bounds;
        this.pixels = pixels; this.width = width; this.height = height;
    }

    // MARK: - Luminance sampling

    /// <summary>Average luminance (0 dark - 1 light) of a physical-pixel region, sampled coarsely.</summary>
    public double Luminance(Rect physical)
    {
        // The start is clamped inside the buffer and the end to at least one past the start, so a
        // region that is empty or off the capture still reads one pixel.
        int x = Math.Clamp((int)((physical.X - Bounds.X) / Downscale), 0, width - 1);
        int y = Math.Clamp((int)((physical.Y - Bounds.Y) / Downscale), 0, height - 1);
        int right = Math.Clamp((int)((physical.Right - Bounds.X) / Downscale), x + 1, width);
        int bottom = Math.Clamp((int)((physical.Bottom - Bounds.Y) / Downscale), y + 1, height);
        double sum = 0;
        int samples = 0;
        // Every other row and column is read, so a 40x40 region on the reduced grid reads 400
        // pixels.
        for (int j = y; j < bottom; j += 2)
            for (int i = x; i < right; i += 2)
            {
                int p = (j * width + i) * 4;
                // The bytes are in BGRA order, so blue takes the smallest weight and red the
                // 0.2126 weight. Alpha is ignored.
                sum += (0.0722 * pixels[p] + 0.7152 * pixels[p + 1] + 0.2126 * pixels[p + 2]) / 255;
                samples++;
            }
        return samples == 0 ? 0 : sum / samples;
    }

    /// <summary>How much of the glass to veil, from whatever is actually behind it. Dark behind
    /// needs almost no veil, while light behind needs enough of one that the legend keeps its
    /// contrast.</summary>
    public static Color TintFor(double luminance) => luminance switch
    {
        < 0.28 => Color.FromArgb(36, 255, 255, 255),
        < 0.45 => Color.FromArgb(140, 11, 18, 32),
        < 0.62 => Color.FromArgb(179, 11, 18, 32),
        _ => Color.FromArgb(217, 11, 18, 32)
    };

    /// <summary>Whether the backdrop was captured large enough for this window.</summary>
    public bool Covers(Int32Rect rect) =>
        rect.X >= Bounds.X && rect.Y >= Bounds.Y && rect.X + rect.Width <= Bounds.X + Bounds.Width
        && rect.Y + rect.Height <= Bounds.Y + Bounds.Height;

    // MARK: - Capture & blur

    public static GlassBackdrop? Capture(Int32Rect area, double blurPhysical)
    {
        // Returns null when there is nothing to capture or the glass look is off. Callers then
        // need a solid ground.
        if (area.Width <= 0 || area.Height <= 0 || !SystemLook.Plan.Glass) return null;
        try
        {
            using var source = new Drawing.Bitmap(area.Width, area.Height, Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var gfx = Drawing.Graphics.FromImage(source))
                gfx.CopyFromScreen(area.X, area.Y, 0, 0, new(area.Width, area.Height),
                    Drawing.CopyPixelOperation.SourceCopy);

            // The Skia bitmap borrows these locked bits without copying them, so they must stay
            // locked until drawing has finished.
            var locked = source.LockBits(new(0, 0, area.Width, area.Height),
                Drawing.Imaging.ImageLockMode.ReadOnly, Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try
            {
                var info = new SKImageInfo(area.Width, area.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
                using var capture = new SKBitmap();
                capture.InstallPixels(info, locked.Scan0, locked.Stride);

                // A capture narrower than Downscale still gives a 1-pixel-wide bitmap, never a
                // zero-sized one.
                int w = Math.Max(1, area.Width / Downscale), h = Math.Max(1, area.Height / Downscale);
                using var small = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
                using (var canvas = new SKCanvas(small))
                {
                    // The blur runs on the reduced image, so the physical radius is divided by
                    // Downscale. It is then halved to give a sigma, with a floor of 2. For
                    // example, a radius of 48 gives 48 / 4 / 2 = 6.
                    float sigma = (float)Math.Max(2, blurPhysical / Downscale / 2);
                    // A light saturation boost keeps the colours from turning to mud under the blur.
                    const float saturation = 1.4f;
                    // In this saturation matrix each row sums to 1, so greys are left unchanged
                    // and only colour moves away from grey.
                    float red = 0.2126f * (1 - saturation), green = 0.7152f * (1 - saturation),
                        blue = 0.0722f * (1 - saturation);
                    using var matrix = SKColorFilter.CreateColorMatrix([
                        red + saturation, green, blue, 0, 0,
                        red, green + saturation, blue, 0, 0,
                        red, green, blue + saturation, 0, 0,
                        0, 0, 0, 1, 0]);
                    using var blur = SKImageFilter.CreateBlur(sigma, sigma, SKShaderTileMode.Clamp);
                    using var filter = SKImageFilter.CreateColorFilter(matrix, blur);
                    using var paint = new SKPaint { ImageFilter = filter };
                    using var frame = SKImage.FromBitmap(capture);
                    // Drawing the full capture into the small rectangle downsamples and blurs it
                    // in one pass.
                    canvas.DrawImage(frame, new SKRect(0, 0, w, h),
                        new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), paint);
                }

                int stride = small.RowBytes;
                var image = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null,
                    small.GetPixels(), stride * h, stride);
                // Freezing lets the image be used from other threads and shared by many brushes.
                image.Freeze();

                // Kept at reduced resolution only.
                var pixels = new byte[w * h * 4];
                // Copied row by row because Skia's RowBytes may pad each row past w * 4.
                for (int row = 0; row < h; row++)
                    Marshal.Copy(small.GetPixels() + row * stride, pixels, row * w * 4, w * 4);
                // Bounds keeps the full physical area rather than the reduced size, so later
                // offsets are taken from the true screen origin.
                return new GlassBackdrop(image, area, pixels, w, h);
            }
            finally
            {
                source.UnlockBits(locked);
            }
        }
        catch (Exception)
        {
            return null;        // Capture can fail behind secure desktop or spanning RDP displays
        }
    }

    /// <summary>Where this glass shows its live desktop: a Viewbox over a physical region of the
    /// captured bitmap.</summary>
    public Brush BrushFor(Rect physical)
    {
        var brush = new ImageBrush(Image)
        {
            ViewboxUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.Fill,
            Viewbox = new((physical.X - Bounds.X) / Downscale,
                          (physical.Y - Bounds.Y) / Downscale,
                          physical.Width / Downscale, physical.Height / Downscale)
        };
        brush.Freeze();
        return brush;
    }
}
