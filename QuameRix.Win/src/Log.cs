/*
 * Appends millisecond-timestamped lines to one file per day, app-yyyyMMdd.log. Prune deletes logs
 * last written more than seven days ago, and both methods swallow IO and access errors.
 */
using System.Globalization;
using System.IO;
namespace QuameRix.Win;

/// <summary>Daily text log under the app's data folder. The lock covers writes from
/// background threads.</summary>
internal static class Log
{
    public static string Folder => Path.Combine(App.DataFolder, "logs");
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            // The lock serializes folder creation and the append across threads writing to the
            // same daily file.
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(
                    Path.Combine(Folder, $"app-{DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}.log"),
                    $"{DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)}  {message}{Environment.NewLine}");
            }
        }
        catch (IOException) { }           // Logging must never break the app
        catch (UnauthorizedAccessException) { }
    }

    public static void Prune()
    {
        try
        {
            // A missing folder throws DirectoryNotFoundException, which is an IOException, so
            // pruning before the first write does nothing.
            foreach (var file in Directory.EnumerateFiles(Folder, "app-*.log"))
                if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-7)) File.Delete(file);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
