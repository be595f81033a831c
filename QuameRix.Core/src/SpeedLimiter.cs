using System.Diagnostics;

namespace QuameRix.Core;

/// <summary>
/// One speed limit shared by every connection of the download manager. Each read asks for
/// its bytes first and is held back until the limit allows them.
/// </summary>
public sealed class SpeedLimiter
{
    private readonly object gate = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private TimeSpan free;

    /// <summary>The limit in bytes per second; 0 means no limit.</summary>
    public long BytesPerSecond { get; set; }

    /// <summary>
    /// Waits until these bytes may start: each grant moves the next free moment on by
    /// bytes / limit. Idle time earns no credit, so a pause is not followed by a burst.
    /// </summary>
    public Task WaitAsync(int bytes, CancellationToken cancellationToken)
    {
        var limit = BytesPerSecond;
        if (limit <= 0) return Task.CompletedTask;
        TimeSpan wait;
        lock (gate)
        {
            var now = clock.Elapsed;
            var start = free > now ? free : now;
            free = start + TimeSpan.FromSeconds(bytes / (double)limit);
            wait = start - now;
        }
        return wait > TimeSpan.Zero ? Task.Delay(wait, cancellationToken) : Task.CompletedTask;
    }
}
