/*
 * Reserves output paths next to a source file or in a chosen folder. Each candidate is created
 * with CreateNew, and an existing name moves on to a numbered one. The returned OutputFile deletes
 * its file on dispose unless Commit was called first.
 */
using System.Globalization;
using System.IO;
using System.Linq;
namespace QuameRix.Core;

public sealed class OutputFile : IDisposable
{
    public string Path { get; } public FileStream Stream { get; }
    private bool committed;
    /// <summary>
    /// CreateNew makes creation fail if the path exists, which is how the reserve loops detect
    /// collisions.
    /// </summary>
    internal OutputFile(string path) { Path = path; Stream = new(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None); }
    public void Commit() { Stream.Flush(); committed = true; }
    /// <summary>
    /// Call Commit before Dispose to keep the file; otherwise it is deleted.
    /// </summary>
    public void Dispose() { Stream.Dispose(); if (!committed) File.Delete(Path); }
}

public sealed class OutputNaming(string? folder = null)
{
    /// <summary>
    /// A null or blank folder means the source file's own directory.
    /// </summary>
    public string FolderFor(string source) => string.IsNullOrWhiteSpace(folder) ? Path.GetDirectoryName(Path.GetFullPath(source))! : folder;

    public OutputFile Reserve(string source, string suffix, string extension)
    {
        if (suffix.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || extension.Any(c => !char.IsAsciiLetterOrDigit(c))) throw new ArgumentException("Invalid output name");
        string target = FolderFor(source); Directory.CreateDirectory(target);
        string stem = $"{Path.GetFileNameWithoutExtension(source)} ({suffix})";
        for (int n = 1; n <= 10_000; n++)
        {
            // For cat.jpg with suffix clean and extension png, this tries cat (clean).png, then
            // cat (clean) 2.png, up to number 10,000.
            string file = Path.Combine(target, stem + (n is 1 ? "" : " " + n.ToString(CultureInfo.InvariantCulture)) + '.' + extension);
            // Only IOExceptions where the path now exists move on to the next number; all others
            // propagate.
            try { return new OutputFile(file); } catch (IOException) when (File.Exists(file) || Directory.Exists(file)) { }
        }
        throw new IOException("Too many output name collisions");
    }

    /// Reserve a file of the given name in the given folder, numbered on collision.
    public OutputFile ReserveNamed(string folder, string fileName)
    {
        Directory.CreateDirectory(folder);
        string stem = Path.GetFileNameWithoutExtension(fileName), ext = Path.GetExtension(fileName);
        for (int n = 1; n <= 10_000; n++)
        {
            string file = Path.Combine(folder, stem + (n is 1 ? "" : " " + n.ToString(CultureInfo.InvariantCulture)) + ext);
            try { return new OutputFile(file); } catch (IOException) when (File.Exists(file) || Directory.Exists(file)) { }
        }
        throw new IOException("Too many output name collisions");
    }

    /// Same naming convention for a bundle folder; only a new, empty folder is returned.
    public string ReserveFolder(string source, string name)
    {
        string parent = FolderFor(source); Directory.CreateDirectory(parent);
        for (int n = 1; n <= 10_000; n++)
        {
            string folder = Path.Combine(parent, name + (n is 1 ? "" : " " + n.ToString(CultureInfo.InvariantCulture)));
            if (Directory.Exists(folder) || File.Exists(folder)) continue;
            var directory = Directory.CreateDirectory(folder);
            // Returns only a folder found empty right after creation; otherwise the next number is
            // tried.
            if (!directory.EnumerateFileSystemInfos().Any()) return folder;
        }
        throw new IOException("Too many output name collisions");
    }
}
