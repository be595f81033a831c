/*
 * Shows a live DownloadJob as one list row, with the row's text in the given language. It copies
 * nothing, so each getter reads the job's current values. Refresh raises PropertyChanged with no
 * property name, so bindings re-read every property.
 */
using System.ComponentModel;
using QuameRix.Core;

namespace QuameRix.Win;

/// <summary>One list row: a view over the live job.</summary>
sealed class JobRow(DownloadJob job, string language) : INotifyPropertyChanged
{
    /// <summary>
    /// Returns its input unchanged; Size, Speed, Eta, Added and Folder all pass through it.
    /// </summary>
    static string Ltr(string text) => text;
    public DownloadJob Job { get; } = job;
    public string Name => job.FileName is { Length: > 0 } name ? name : job.Url;
    public string Size => Ltr((job.Total is { } total ? WheelGeometry.Size(total)
        : job.Downloaded > 0 ? WheelGeometry.Size(job.Downloaded) : "—"));
    /// <summary>
    /// Example: 50 of 200 bytes gives 25; a completed job shows 100, an unknown total shows 0, and
    /// the value never goes above 100.
    /// </summary>
    public double Progress => job.State == JobState.Completed ? 100 : job.Total is > 0 ? Math.Min(100, 100.0 * job.Downloaded / job.Total.Value) : 0;
    public string Speed => Ltr(job.State == JobState.Running && job.SpeedBytesPerSecond > 0
        ? WheelGeometry.Size((long)job.SpeedBytesPerSecond) + "/s" : "");
    public string Eta => Ltr(job.State == JobState.Running && job.Eta is { } t ? MediaFormats.FormatTime(t) : "");

    /// <summary>
    /// A failed job shows its error, localised when the error is a known string key and shown raw
    /// otherwise.
    /// </summary>
    public string Status => job.State == JobState.Failed && job.Error is { } error
        ? (Strings.Has(error) ? Strings.Get(error, language) : error)
        : Strings.Get("dm.state." + job.State, language);

    /// <summary>The date and time the job was added — seconds are noise in a list.</summary>
    public string Added => Ltr(job.Added.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
    public string Folder => Ltr(job.Folder);

    public string Glyph
    {
        get
        {
            var ext = Path.GetExtension(job.FileName).TrimStart('.').ToLowerInvariant();
            // With no extension, audio kinds get the mp3 icon and everything else gets the mp4
            // icon.
            return FormatMatrix.Icon(ext == "" ? (job.ApiKind is DownloadKind.Mp3 or DownloadKind.AudioOriginal ? "mp3" : "mp4") : ext);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>Name/glyph follow the job's file name; progress columns follow its sizes.</summary>
    public void Refresh() => PropertyChanged?.Invoke(this, new(null));
}
