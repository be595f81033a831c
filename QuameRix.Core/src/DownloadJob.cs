using System.Text.Json.Serialization;

namespace QuameRix.Core;

/// <summary>One download job, stored with its segments so that it can be resumed.</summary>
public sealed class DownloadJob
{
    /// <summary>
    /// Only the first 8 characters of this 32-character hex Id are used in PartPath.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Url { get; set; } = "";

    /// <summary>The kind of API request the job was created with.</summary>
    public DownloadKind? ApiKind { get; set; }
    public string FileName { get; set; } = "";
    public string Folder { get; set; } = "";
    public string Queue { get; set; } = DownloadManager.MainQueue;
    public Category Category { get; set; }
    public JobState State { get; set; }

    /// <summary>Size in bytes; null if the server didn't say.</summary>
    public long? Total { get; set; }
    /// <summary>
    /// ETag and LastModified are kept so a resumed request can be checked against the same version
    /// of the file.
    /// </summary>
    public bool Resumable { get; set; }
    public string? ETag { get; set; }
    public string? LastModified { get; set; }
    public List<Segment> Segments { get; set; } = [];

    /// <summary>Message of the last failure, if any.</summary>
    public string? Error { get; set; }
    public DateTime? Finished { get; set; }
    public DateTime Added { get; set; } = DateTime.Now;

    /// <summary>The direct link resolved for <see cref="Url"/> on a previous start.</summary>
    public string? ResolvedUrl { get; set; }

    /// <summary>Whether files are saved into a subfolder per category.</summary>
    public bool CategoryFolders { get; set; }

    /// <summary>The base folder as the user chose it.</summary>
    public string RootFolder { get; set; } = "";

    /// <summary>Bytes received across all segments; each segment counts at most its own length, so the total never exceeds <see cref="DownloadJob.Total"/>.</summary>
    [JsonIgnore]
    public long Downloaded => Segments.Count == 0 ? 0 : Segments.Sum(s => Math.Min(s.Done, s.End - s.Start));

    /// <summary>Updated while downloading; estimated remaining time comes from the same rate.</summary>
    [JsonIgnore]
    public double SpeedBytesPerSecond { get; set; }

    /// <summary>The ID must be included in the name so that two queue entries with the same target name (e.g. YouTube video and YouTube
    /// thumbnail for the same video) don't write to each other's working file at the same time.</summary>
    [JsonIgnore]
    public string PartPath => Path.Combine(Folder, $"{FileName}.{Id[..8]}.torlefen-part");
    [JsonIgnore]
    public string FinalPath => Path.Combine(Folder, FileName);

    /// <summary>
    /// Null when the size is unknown or the speed is 1 B/s or less, so a near-zero rate doesn't
    /// give a huge estimate.
    /// </summary>
    [JsonIgnore]
    public TimeSpan? Eta => Total is { } total && SpeedBytesPerSecond > 1
        ? TimeSpan.FromSeconds((total - Downloaded) / SpeedBytesPerSecond)
        : null;
}

/// <summary>
/// A byte range [Start, End) of the file; Done counts the bytes received from Start on.
/// </summary>
public sealed class Segment
{
    public long Start { get; set; }
    public long End { get; set; }
    public long Done { get; set; }

    [JsonIgnore]
    public long Remaining => End - Start - Done;
    [JsonIgnore]
    public bool Finished => Done >= End - Start;
}
