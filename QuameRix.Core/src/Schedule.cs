namespace QuameRix.Core;

/// <summary>Start/stop times of a queue, the days of the week they apply to, what to do after the queue has finished and whether it runs only once.</summary>
public sealed record Schedule(TimeOnly? Start, TimeOnly? Stop, DayOfWeek[] Days, AfterQueue After = AfterQueue.Nothing, bool Once = false)
{
    /// <summary>The next start after <paramref name="now"/>: the given time on one of the enabled days of the week (every day if none are given).
    /// If <see cref="Once"/>, the days of the week are ignored and the next occurrence of the time is returned.</summary>
    public DateTime? NextStart(DateTime now) => Next(Start, now);

    /// <summary>The next stop – same rules.</summary>
    public DateTime? NextStop(DateTime now) => Next(Stop, now);

    private DateTime? Next(TimeOnly? time, DateTime now)
    {
        if (time is null)
            return null;
        // Days 0 to 7 covers today plus a full week, so the same weekday next week is still found
        // when today's time has already passed.
        for (var day = 0; day <= 7; day++)
        {
            var date = now.Date.AddDays(day);
            var at = date + time.Value.ToTimeSpan();
            // A time equal to now counts as passed, so the result is always strictly after now.
            if (at <= now)
                continue;
            // With Once, the next occurrence of the time is returned, whatever the days are; null
            // only if no enabled day falls within the window.
            if (Days.Length == 0 || Once || Days.Contains(date.DayOfWeek))
                return at;
        }
        return null;
    }
}
