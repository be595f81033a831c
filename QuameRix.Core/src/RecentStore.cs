namespace QuameRix.Core;

/// <summary>
/// The recent results, newest first, kept to at most <c>max</c> entries and saved to a json file
/// after every change, the way <see cref="SettingsStore" /> saves. A file that cannot be read is
/// an empty list.
/// </summary>
public sealed class RecentStore
{
    private readonly string path;
    private readonly int max;
    private readonly List<RecentEntry> entries;

    public RecentStore(string path, int max)
    {
        this.path = path;
        this.max = max;
        entries = SettingsStore.Read<List<RecentEntry>>(path) ?? [];
    }

    /// <summary>Newest first.</summary>
    public IReadOnlyList<RecentEntry> Entries => entries;

    /// <summary>Puts an entry first and drops the oldest beyond <c>max</c>.</summary>
    public void Add(RecentEntry entry)
    {
        entries.Insert(0, entry);
        if (entries.Count > max) entries.RemoveRange(max, entries.Count - max);
        SettingsStore.Write(path, entries);
    }

    public void Clear()
    {
        entries.Clear();
        SettingsStore.Write(path, entries);
    }
}

/// <summary>
/// One finished action: when, the action id, its inputs and outputs, the options it ran with, and
/// the link it ran on, if it ran on one.
/// </summary>
public sealed record RecentEntry(DateTime When, string ActionId, IReadOnlyList<string> Inputs,
    IReadOnlyList<string> Outputs, IReadOnlyDictionary<string, string> Options, string? Link = null)
{
    /// <summary>Every output (file or folder) is still there, and there is at least one, so Outputs[0] can be shown.</summary>
    public bool OutputsExist => Outputs.Count > 0 && Outputs.All(Path.Exists);

    /// <summary>The link, or every input, is still there to run the action on again.</summary>
    public bool CanRerun => Link is not null || (Inputs.Count > 0 && Inputs.All(Path.Exists));
}
