namespace QuameRix.Core;

/// Pure geometry for the floating orb: one edge, one normalized position along it,
/// visible-bounds clamping, edge-aware panel placement.
public static class OrbGeometry
{
    public const double Size = 64;
    public const double VisibleWhenHidden = 0.4; // 40 % remains visible
    public const double Margin = 8;
    public const int AutoHideMilliseconds = 3000;

    /// Nearest edge to the orb centre, with the normalized position along that edge.
    public static (OrbEdge Edge, double Along) Snap(double cx, double cy, double left, double top, double right, double bottom)
    {
        // On equal distances MinBy keeps the first, so ties go Left, Right, Top, then Bottom.
        var edge = new[] { (OrbEdge.Left, cx - left), (OrbEdge.Right, right - cx),
            (OrbEdge.Top, cy - top), (OrbEdge.Bottom, bottom - cy) }.MinBy(d => d.Item2).Item1;
        double along = edge is OrbEdge.Left or OrbEdge.Right
            ? (cy - top) / Math.Max(1, bottom - top) : (cx - left) / Math.Max(1, right - left);
        return (edge, Math.Clamp(along, 0, 1));
    }

    /// Orb position for an edge at normalized `along`; `hidden` parks 60 % off-screen on the edge.
    public static (double X, double Y) Place(OrbEdge edge, double along, double size,
        double left, double top, double right, double bottom, bool hidden)
    {
        along = Math.Clamp(along, 0, 1);
        // A negative inset pushes the orb past the edge; with size 64, 38.4 px goes off-screen and
        // 25.6 px stays visible.
        double inset = hidden ? -size * (1 - VisibleWhenHidden) : Margin;
        double horizontal = left + (right - left - size) * along;
        double vertical = top + (bottom - top - size) * along;
        return edge switch
        {
            OrbEdge.Left => (left + inset, Math.Clamp(vertical, top + Margin, bottom - size - Margin)),
            OrbEdge.Right => (right - size - inset, Math.Clamp(vertical, top + Margin, bottom - size - Margin)),
            OrbEdge.Top => (Math.Clamp(horizontal, left + Margin, right - size - Margin), top + inset),
            _ => (Math.Clamp(horizontal, left + Margin, right - size - Margin), bottom - size - inset),
        };
    }

    /// The panel opens toward the centre of the work area, one margin off the orb, edge-clamped.
    public static (double X, double Y) Panel(OrbEdge edge, double orbX, double orbY, double orbSize,
        double width, double height, double left, double top, double right, double bottom)
    {
        double x, y;
        switch (edge)
        {
            case OrbEdge.Left: x = orbX + orbSize + Margin; y = orbY + orbSize / 2 - height / 2; break;
            case OrbEdge.Right: x = orbX - width - Margin; y = orbY + orbSize / 2 - height / 2; break;
            case OrbEdge.Top: x = orbX + orbSize / 2 - width / 2; y = orbY + orbSize + Margin; break;
            default: x = orbX + orbSize / 2 - width / 2; y = orbY - height - Margin; break;
        }
        // Max keeps the clamp bounds ordered when the panel is wider or taller than the work area,
        // pinning it to the left or top margin.
        return (Math.Clamp(x, left + Margin, Math.Max(left + Margin, right - width - Margin)),
                Math.Clamp(y, top + Margin, Math.Max(top + Margin, bottom - height - Margin)));
    }
}
