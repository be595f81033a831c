/*
 * RecentStore keeps at most the given number of entries, newest first, and they reload from its
 * JSON file. Output checks read the disk each time, so they follow files deleted after loading. A
 * corrupt file loads as an empty list.
 */
namespace QuameRix.Tests;

public class RecentStoreTests
{
    [Fact]
    public void Entries_survive_a_reload_capped_newest_first_and_follow_the_files()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var json = Path.Combine(dir, "recent.json");
        var file = Path.Combine(dir, "out.png");
        File.WriteAllText(file, "x");
        var store = new RecentStore(json, 30);
        // 31 action entries plus one link entry make 32 adds. The cap of 30 keeps dm, a30 down to
        // a2, and drops a0 and a1.
        for (var i = 0; i < 31; i++)
            store.Add(new(DateTime.Now, "a" + i, [file], [file], new Dictionary<string, string>()));
        store.Add(new(DateTime.Now, "dm", [], [], new Dictionary<string, string>(), "https://example.com/v"));

        var reloaded = new RecentStore(json, 30).Entries;
        Assert.Equal(30, reloaded.Count);
        Assert.Equal(["dm", "a30", "a29"], reloaded.Take(3).Select(e => e.ActionId));
        Assert.Equal("a2", reloaded[^1].ActionId);
        // OutputsExist and CanRerun are read from disk when asked, so they change after the
        // File.Delete below without a reload.
        Assert.True(reloaded[1].OutputsExist);
        Assert.True(reloaded[1].CanRerun);
        Assert.False(reloaded[0].OutputsExist);
        File.Delete(file);
        Assert.False(reloaded[1].OutputsExist);
        Assert.False(reloaded[1].CanRerun);
        // The link entry, with no files, can still be rerun from its URL.
        Assert.True(reloaded[0].CanRerun);

        File.WriteAllText(json, "{ not json");
        // An unreadable file gives no entries instead of throwing.
        Assert.Empty(new RecentStore(json, 30).Entries);
    }
}
