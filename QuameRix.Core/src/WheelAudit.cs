namespace QuameRix.Core;

public static class WheelAudit
{
    public const double MinGap = 6;
    public const double LabelFontSize = 11, LabelSidePadding = 14;

    public static IReadOnlyList<string> Problems(IReadOnlyList<Petal> petals)
    {
        var problems = new List<string>();
        // These checks add to the list and never stop early, so one layout can report several
        // problems.
        if (petals.Count > WheelGeometry.PageCapacity) problems.Add("more petals than one page");
        if (petals.Any(p => p.Ring != 0)) problems.Add("petals must sit on one ring");

        // The composer sets the angles; the auditor only refuses to agree to anything off them.
        var step = petals.Count == 0 ? 0.0 : 360.0 / petals.Count;
        for (var i = 0; i < petals.Count; i++)
        {
            var want = Normalize(-90 + step * i);
            var got = Normalize(petals[i].Angle);
            // Angles are compared through the shortest signed difference, so 359.99 and 0 count as
            // equal.
            if (Math.Abs(Delta(want, got)) > 0.05) problems.Add($"petal {i}: angle {got:0.00} ≠ {want:0.00}");
        }

        for (var i = 0; i < petals.Count; i++)
        {
            var p = petals[i];
            var hx = Math.Max(Math.Abs(p.X) - p.Size / 2, 0);
            var hy = Math.Max(Math.Abs(p.Y) - p.Size / 2, 0);
            // Distance from the core circle to the nearest point of the petal's bounding square,
            // so corner rounding is ignored here.
            var core = Math.Sqrt(hx * hx + hy * hy) - WheelGeometry.CoreDiameter / 2;
            // The core needs a wider margin than petal pairs: 12 against 10.
            if (core < MinGap + 6) problems.Add($"petal {i} crowds the core (gap {core:0.0})");

            for (var j = i + 1; j < petals.Count; j++)
            {
                var o = petals[j];
                // Gap along the axis where the boxes are further apart; negative when the boxes
                // overlap on both axes.
                var gap = Math.Max(Math.Abs(p.X - o.X) - (p.Size + o.Size) / 2,
                                   Math.Abs(p.Y - o.Y) - (p.Size + o.Size) / 2);
                if (gap < MinGap + 4) problems.Add($"petals {i} and {j} overlap/too close (gap {gap:0.0})");
            }
        }
        return problems;
    }

    /// Straight-line clearance between two petals' outlines, sampled around both outlines.
    /// -1 means they intersect — the same notion of intersecting the renderer's hit test uses.
    public static double Gap(Petal a, Petal b)
    {
        double best = double.MaxValue;
        foreach (var (ax, ay) in Outline(a))
        {
            // Stops at the first sample of a inside b, so any overlap returns -1 before distances
            // are measured.
            if (WheelGeometry.InsideRoundedSquare(ax - b.X, ay - b.Y, b.Size, WheelGeometry.CornerFor(b.Size)))
                return -1;
            foreach (var (bx, by) in Outline(b))
                best = Math.Min(best, Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by)));
        }
        return best;
    }

    private static IEnumerable<(double x, double y)> Outline(Petal p)
    {
        var half = p.Size / 2;
        var r = WheelGeometry.CornerFor(p.Size);
        var inner = half - r;
        const int steps = 64;
        for (var k = 0; k < steps; k++)
        {
            var a = 2 * Math.PI * k / steps;
            // Each sample sits on the corner arc of the quadrant its angle points into; at exact
            // axis angles Sign gives 0 and the point lands mid-edge (rounding drops the 1e-16 that
            // cos and sin leave there).
            var cx = Math.Sign(Math.Round(Math.Cos(a), 12)) * inner;
            var cy = Math.Sign(Math.Round(Math.Sin(a), 12)) * inner;
            yield return (p.X + cx + Math.Cos(a) * r, p.Y + cy + Math.Sin(a) * r);
        }
    }

    private static double Normalize(double degrees) => ((degrees % 360) + 360) % 360;
    private static double Delta(double a, double b)
    {
        var d = Normalize(a - b);
        return d > 180 ? d - 360 : d;
    }

    /// How many lines a petal's label needs at its own width. Words break after measuring,
    /// the way the renderer's own wrap does, and a word wider than the petal takes as many
    /// lines as it needs.
    public static int LabelLines(string label, double petalSize, Func<string, double> measure)
    {
        var wrap = petalSize - LabelSidePadding;
        var lines = 1;
        var line = 0.0;
        var space = measure(" ");
        foreach (var word in label.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var width = measure(word);
            // A word wider than the wrap width adds its extra lines here, then counts only as one
            // full line on the current line.
            if (width > wrap) lines += (int)Math.Ceiling(width / wrap) - 1;
            // A word that does not fit after others starts a new line; the first word on a line is
            // always placed, whatever its width.
            if (line > 0 && line + space + width > wrap) { lines++; line = Math.Min(width, wrap); }
            else line += (line > 0 ? space : 0) + Math.Min(width, wrap);
        }
        return lines;
    }

    public static double Measure(string text) => Imaging.MeasureText(text, (float)LabelFontSize, bold: true);
}
