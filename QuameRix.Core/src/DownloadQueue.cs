namespace QuameRix.Core;

/// <summary>A named download queue with its own parallelism and an optional schedule.</summary>
public sealed class DownloadQueue
{
    /// <summary>
    /// Jobs refer to their queue by this name (DownloadJob.Queue also defaults to it).
    /// </summary>
    public string Name { get; set; } = DownloadManager.MainQueue;

    /// <summary>How many jobs may be running in this queue at the same time.</summary>
    public int MaxParallel { get; set; } = 3;

    /// <summary>Optional schedule: when the queue starts and stops.</summary>
    public Schedule? Schedule { get; set; }
}
