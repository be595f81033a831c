using System.Diagnostics;

namespace QuameRix.Tests;

public class CoreRulesTests
{
    [Fact]
    public void RenamePatternFillsTokensPadsNumbersAndKeepsTheExtension()
    {
        var now = new DateTime(2026, 3, 4);
        // n is start plus index (8 + 1 = 9). It is padded to the width of the largest number in
        // the batch; with 100 files from 8 that is three digits.
        Assert.Equal("trip-2026-03-04-009.jpg", FileNames.Pattern("{name}-{date}-{n}", "/p/trip.jpg", 1, 100, 8, now));
        // An empty pattern still gives name-number. Here start 1 and two files give one digit.
        Assert.Equal("b-1.txt", FileNames.Pattern("", "b.txt", 0, 2, 1, now));
        // ':' is not kept in a file name; it becomes '_'.
        Assert.Equal("a_b.png", FileNames.Pattern("a:b", "x.png", 0, 1, 1, now));
    }

    [Theory]
    [InlineData("clip.MKV", Category.Video)]
    [InlineData("/files/song.flac", Category.Music)]
    [InlineData("report.pdf", Category.Documents)]
    [InlineData("sheet.xlsx", Category.Documents)]
    [InlineData("setup.exe", Category.Programs)]
    [InlineData("backup.7z", Category.Compressed)]
    [InlineData("photo.webp", Category.Images)]
    [InlineData("readme", Category.General)]
    public void CategoriesGoByExtension(string name, Category expected)
    {
        Assert.Equal(expected, Categories.Of(name));
        // The category folder is named exactly as the enum member.
        Assert.Equal(expected.ToString(), Categories.Folder(expected));
    }

    [Fact]
    public async Task LimiterPacesToItsRate()
    {
        var limiter = new SpeedLimiter { BytesPerSecond = 200_000 };
        var watch = Stopwatch.StartNew();
        for (var i = 0; i < 6; i++) await limiter.WaitAsync(20_000, CancellationToken.None);
        // Six grants of 20 kB at 200 kB/s: the sixth may start once five have passed (0.5 s).
        var rate = 100_000 / watch.Elapsed.TotalSeconds;
        // 100 kB is the five grants that had to pass before the sixth. The range tolerates a slow
        // machine below and only small timer slack above the set rate.
        Assert.InRange(rate / limiter.BytesPerSecond, 0.2, 1.05);
        // Zero means no limit: even a 1 GiB grant completes without waiting.
        limiter.BytesPerSecond = 0;
        Assert.True(limiter.WaitAsync(1 << 30, CancellationToken.None).IsCompleted);
    }

    [Theory]
    [InlineData("Ctrl+Alt+Shift+V", 2u | 1u | 4u, 0x56u)]
    [InlineData("ctrl + alt + space", 3u, 0x20u)]
    [InlineData("Win+F12", 8u, 0x7Bu)]
    [InlineData("Alt+7", 1u, 0x37u)]
    [InlineData("Shift+V", 0u, 0u)]
    [InlineData("V", 0u, 0u)]
    [InlineData("Ctrl+Alt", 0u, 0u)]
    [InlineData("Ctrl+Ctrl+V", 0u, 0u)]
    [InlineData("Ctrl+V+B", 0u, 0u)]
    [InlineData("Ctrl+F25", 0u, 0u)]
    [InlineData("", 0u, 0u)]
    public void HotkeyParsing(string text, uint modifiers, uint key)
    {
        var hotkey = Hotkey.Parse(text);
        Assert.Equal(key == 0 ? null : ((uint, uint)?)(modifiers, key), hotkey is null ? null : (hotkey.Modifiers, hotkey.Key));
        // Every non-empty preset must itself be a valid hotkey.
        Assert.All(Hotkey.Presets.Where(p => p.Length > 0), p => Assert.NotNull(Hotkey.Parse(p)));
    }

    [Fact]
    public void DownloadStateSurvivesAReload()
    {
        using var dir = new TempDir();
        var state = dir.File("downloads.json");
        using (var manager = new DownloadManager(state, null, "QuameRix-Test/1.0", null))
        {
            // With the category flag on, the mp3 is filed under a Music subfolder (checked after
            // the reload).
            manager.Add("https://example.com/a?id=1", dir.Path, true, fileName: "song.mp3");
            var running = manager.Add("https://example.com/b", dir.Path, false, DownloadKind.Video, "Main", null);
            // A job saved while Running must come back Paused after the reload.
            running.State = JobState.Running;
            manager.Queues.Add(new DownloadQueue { Name = "Night", MaxParallel = 1 });
            manager.Limiter.BytesPerSecond = 65536;
            manager.Connections = 4;
            manager.Save();
        }
        using var reloaded = new DownloadManager(state, null, "QuameRix-Test/1.0", null);
        Assert.Equal(["Main", "Night"], reloaded.Queues.Select(q => q.Name));
        Assert.Equal(65536, reloaded.Limiter.BytesPerSecond);
        Assert.Equal(4, reloaded.Connections);
        var (song, video) = (reloaded.Jobs[0], reloaded.Jobs[1]);
        Assert.Equal(Path.Combine(dir.Path, "Music"), song.Folder);
        Assert.Equal((Category.Video, DownloadKind.Video, JobState.Paused), (video.Category, video.ApiKind, video.State));
    }
}
