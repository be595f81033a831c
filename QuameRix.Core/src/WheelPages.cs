namespace QuameRix.Core;

/// Paging instead of shrinking: above ten actions, nine go to a page and the tenth
/// petal is "more", which turns the page rather than joining the ring.
/// Which actions exist, and on what, is registry data.
public static class WheelPages
{
    private const int PerPage = 9;

    /// <summary>
    /// The last field, int.MaxValue, sits at the highest end of whatever scale it is for.
    /// </summary>
    public static readonly ToolAction More = new("more", WheelMode.Tools, "more", Icons.MoreHorizontal, _ => true, int.MaxValue);

    /// <summary>
    /// Eleven or more actions need (n + 8) / 9 pages, e.g. 19 actions give 3 pages; ten or fewer
    /// fit on one page with no "more".
    /// </summary>
    public static int Count(int actions) => actions <= WheelGeometry.PageCapacity ? 1 : (actions + PerPage - 1) / PerPage;

    public static IReadOnlyList<ToolAction> Page(IReadOnlyList<ToolAction> actions, int page)
    {
        var pages = Count(actions.Count);
        // A single page returns the input list itself, not a copy.
        if (pages == 1) return actions;
        // Any page number wraps into range, negatives included, so -1 is the last page.
        page = ((page % pages) + pages) % pages;
        var shown = new List<ToolAction>(actions.Skip(page * PerPage).Take(PerPage));
        // Every page of a multi-page list ends with More, the last one included, so the ring never
        // holds more than ten.
        shown.Add(More);
        // The list returned here is new, so adding to it does not change the caller's actions.
        return shown;
    }
}
