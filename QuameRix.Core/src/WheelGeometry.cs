namespace QuameRix.Core;

/// <summary>
/// A petal's centre in wheel coordinates, origin at the core's centre; Ring is 0 for every petal
/// Layout makes.
/// </summary>
public readonly record struct Petal(double X, double Y, int Ring, double Size = WheelGeometry.PetalSize)
{
    /// <summary>
    /// Degrees in (-180, 180], measured with Y growing downward, so the top petal at (0, -r) reads
    /// -90.
    /// </summary>
    public double Angle => Math.Atan2(Y, X) * 180 / Math.PI;
}

public static class WheelGeometry
{
    public const double PetalSize = 108;
    /// Petal size for a full page of ten.
    public const double SmallPetalSize = 96;
    public const double CornerRadius = 24;
    public const double CoreDiameter = 130;
    public const int PageCapacity = 10;
    public const int SingleRingCapacity = 10;
    public const int MaxPetals = 10;
    public const double Margin = 40; // gap between the outermost petal and the window edge

    /// <summary>
    /// Mirroring negates X only, so petals on the vertical axis keep their place and the order runs
    /// the other way round.
    /// </summary>
    public static IReadOnlyList<Petal> Layout(int count, bool rightToLeft)
    {
        // RTL mirrors horizontally in place, so the top item stays at the top.
        var layout = Layout(count);
        if (!rightToLeft) return layout;
        // Zero is kept as zero to avoid a negative zero on the vertical axis.
        return layout.Select(p => p with { X = p.X == 0 ? 0 : -p.X }).ToArray();
    }

    // Capacity is a page, not a layout. Ten petals fit as one ring;
    // more than ten are served by paging, not by shrinking.
    private static readonly double[] Radius = { 0, 150, 150, 160, 155, 170, 170, 190, 190, 232, 218 };

    /// <summary>
    /// Counts above ten are cut to ten; paging the rest is left to WheelPages.
    /// </summary>
    public static IReadOnlyList<Petal> Layout(int count)
    {
        if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
        count = Math.Min(count, PageCapacity);
        // A full page of ten uses the smaller petal so the ring still fits; nine or fewer keep the
        // full size.
        var size = count <= 9 ? PetalSize : SmallPetalSize;
        var petals = new List<Petal>(count);
        // The first petal sits straight up at -90 degrees and the rest follow clockwise at equal
        // steps, e.g. four petals at -90, 0, 90, 180.
        for (var i = 0; i < count; i++) petals.Add(At(-90 + 360.0 * i / count, Radius[count], 0, size));
        return petals;
    }

    private static Petal At(double degrees, double radius, int ring, double size)
    {
        var rad = degrees * Math.PI / 180;
        // Rounding to three places keeps mirrored and audited coordinates stable against floating
        // noise.
        return new Petal(Math.Round(Math.Cos(rad) * radius, 3), Math.Round(Math.Sin(rad) * radius, 3), ring, size);
    }

    /// The settled size of the window — nothing of it moves on hover.
    public static double WindowSize(IReadOnlyList<Petal> petals)
    {
        // An empty layout still yields a window big enough for the core: (65 + 40) * 2 = 210.
        double extent = CoreDiameter / 2;
        // Uses the larger of |X| and |Y| because the window is square, and adds half the petal so
        // its whole outline fits.
        foreach (var p in petals) extent = Math.Max(extent, Math.Max(Math.Abs(p.X), Math.Abs(p.Y)) + p.Size / 2);
        return Math.Ceiling((extent + Margin) * 2);
    }

    /// Petal under a point given in wheel coordinates, or -1 for the core and the empty window around it.
    public static int HitTest(IReadOnlyList<Petal> petals, double x, double y)
    {
        // The core takes priority, so a point inside the core never selects a petal even where
        // they touch.
        if (HitsCore(x, y)) return -1;

        for (var i = 0; i < petals.Count; i++)
            if (InsideRoundedSquare(x - petals[i].X, y - petals[i].Y, petals[i].Size, CornerFor(petals[i].Size)))
                return i;
        return -1;
    }

    public static bool HitsCore(double x, double y) => x * x + y * y <= (CoreDiameter / 2) * (CoreDiameter / 2);

    /// <summary>
    /// Corners scale with the petal, e.g. a 96 petal gets a 24 * 96 / 108 ≈ 21.3 corner.
    /// </summary>
    public static double CornerFor(double size) => CornerRadius * size / PetalSize;

    public static bool InsideRoundedSquare(double dx, double dy, double side, double corner)
    {
        dx = Math.Abs(dx); dy = Math.Abs(dy);
        var h = side / 2;
        if (dx > h || dy > h) return false;
        // Only the part beyond the straight edges is tested against the corner circle; a point on
        // a straight stretch gives zero and passes.
        var cx = Math.Max(0, dx - (h - corner));
        var cy = Math.Max(0, dy - (h - corner));
        return cx * cx + cy * cy <= corner * corner;
    }

    /// Where a petal sits, given its anchor. A petal never leaves the work area;
    /// along an axis where the area is smaller than the petal, it is centred in it.
    public static (double x, double y) Place(double anchorX, double anchorY, double size,
                                             double left, double top, double right, double bottom)
    {
        var half = size / 2;
        // Anchors are clamped so the whole petal stays inside; a work area narrower than the petal
        // centres it instead.
        var x = right - left < size ? (left + right) / 2 : Math.Clamp(anchorX, left + half, right - half);
        var y = bottom - top < size ? (top + bottom) / 2 : Math.Clamp(anchorY, top + half, bottom - half);
        return (x, y);
    }

    /// <summary>
    /// Binary units with one decimal in invariant culture, e.g. 1536 gives "1.5 KB"; below 1024 the
    /// whole byte count is shown.
    /// </summary>
    public static string Size(long bytes)
    {
        const long kb = 1024, mb = kb * 1024, gb = mb * 1024;
        return bytes >= kb
            ? bytes >= mb
                ? bytes >= gb
                    ? (bytes / (double)gb).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB"
                    : (bytes / (double)mb).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB"
                : (bytes / (double)kb).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " KB"
            : bytes.ToString(System.Globalization.CultureInfo.InvariantCulture) + " B";
    }
}
