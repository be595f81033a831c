using System.Globalization;

namespace QuameRix.Core;

/// <summary>File names the rename action gives its outputs.</summary>
public static class FileNames
{
    /// <summary>
    /// Fills the tokens of tool.rename.placeholder: {name} is the source name without its
    /// extension, {n} the number start + index, zero-padded to the width of the last number
    /// so that the names sort in order, and {date} the day as yyyy-MM-dd. The source
    /// extension stays on the name, and a blank pattern means "{name}-{n}".
    /// </summary>
    public static string Pattern(string pattern, string input, int index, int count, int start, DateTime now)
    {
        var width = (start + Math.Max(1, count) - 1).ToString(CultureInfo.InvariantCulture).Length;
        var name = (string.IsNullOrWhiteSpace(pattern) ? "{name}-{n}" : pattern)
            .Replace("{name}", Path.GetFileNameWithoutExtension(input))
            .Replace("{n}", (start + index).ToString(CultureInfo.InvariantCulture).PadLeft(width, '0'))
            .Replace("{date}", now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        return Links.SafeFileName(name + Path.GetExtension(input), Path.GetFileName(input));
    }
}
