using System;
using System.Globalization;

namespace QuameRix.Core;

/// <summary>
/// The free taste's daily count of actions tried. The counted day is the calendar day
/// ("yyyy-MM-dd") of the time passed in.
/// </summary>
public sealed record FreeTaste(string Day, int Used)
{
    public static string Today(DateTime now) =>
        now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>The whole limit on a new calendar day (the stored count is stale).</summary>
    public int Remaining(int limit, DateTime now) =>
        Day != Today(now) ? limit : Math.Max(0, limit - Used);

    /// <summary>One action counted: 1 on a new calendar day, so yesterday's count
    /// never carries over.</summary>
    public FreeTaste Consume(DateTime now) =>
        Day != Today(now) ? new(Today(now), 1) : this with { Used = Used + 1 };
}
