/*
 * Checks that SettingsStore saves and loads back, that invalid settings are refused before the
 * file changes, and that bad files load as defaults. It also tests the Links helpers (extracting,
 * cleaning, naming the service, safe file names) and the next start and stop times a Schedule
 * computes. Settings are compared by serializing both sides to JSON.
 */
using System.Text.Json;

namespace QuameRix.Tests;

public class SettingsAndLinksTests
{
    [Fact]
    public void SettingsSaveAndLoadBack()
    {
        using var dir = new TempDir();
        // The app folder does not exist yet, so Save has to create it.
        var store = new SettingsStore(dir.File("app/settings.json"));
        var settings = new UserSettings
        {
            Language = "ar", ConvertKeys = Modifiers.Ctrl | Modifiers.Alt, ShareKeys = Modifiers.Shift,
            OutputFolder = dir.Path, ClipboardHotkey = "Ctrl+Alt+V", Connections = 40,
        };
        settings.Favourites.Add("zip");
        settings.PetalOrder["Tools"] = ["split", "merge"];
        settings.LastOptions["resize"] = new() { ["size"] = "custom", ["custom"] = "800" };
        store.Save(settings);

        var loaded = store.Load();
        // Comparing JSON serializations stands in for deep equality of all the settings.
        Assert.Equal(JsonSerializer.Serialize(settings), JsonSerializer.Serialize(loaded));
        // The requested 40 connections come back as 16. Ctrl+Alt picks the convert wheel because
        // it matches ConvertKeys.
        Assert.Equal((16, WheelMode.Convert), (loaded.Connections, loaded.Mode(Modifiers.Ctrl | Modifiers.Alt)));
        // An invalid change is refused before the file is touched, and no staging file is left.
        loaded.ToolsKeys = Modifiers.Shift;
        // ToolsKeys of Shift clashes with ShareKeys of Shift, so Validate refuses it.
        Assert.Throws<ArgumentException>(() => store.Save(loaded));
        // The file still holds the default ToolsKeys of Shift+Alt.
        Assert.Equal(Modifiers.Shift | Modifiers.Alt, store.Load().ToolsKeys);
        Assert.Single(Directory.GetFiles(dir.File("app")));
    }

    /// <summary>
    /// A missing file, a JSON null, truncated JSON and settings that fail validation (ConvertKeys
    /// equal to ToolsKeys) all give complete defaults.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("null")]
    [InlineData("{ \"Language\": ")]
    [InlineData("""{ "Language": "ar", "ConvertKeys": 2, "ToolsKeys": 2 }""")]
    public void AnUnusableFileLoadsAsDefaults(string? text)
    {
        using var dir = new TempDir();
        if (text != null) File.WriteAllText(dir.File("settings.json"), text);
        var loaded = new SettingsStore(dir.File("settings.json")).Load();
        Assert.Equal(JsonSerializer.Serialize(new UserSettings()), JsonSerializer.Serialize(loaded));
    }

    [Fact]
    public void ValidateRefusesWithItsKey()
    {
        // Validate reports its refusal as an ArgumentException whose message is the key.
        static void Refused(string key, Action<UserSettings> change)
        {
            var settings = new UserSettings();
            change(settings);
            Assert.Equal(key, Assert.Throws<ArgumentException>(settings.Validate).Message);
        }
        Refused("modifier-conflict", s => s.ShareKeys = s.ConvertKeys);
        Refused("hotkey-invalid", s => s.ClipboardHotkey = "Shift+V");
        Refused("hotkey-invalid", s => s.OrbHotkey = s.ClipboardHotkey);
        // Relative folders are refused for both the output and download folders.
        Refused("output-folder", s => s.OutputFolder = "exports");
        Refused("output-folder", s => s.DownloadFolder = "downloads");
        Refused("language", s => s.Language = "fr");
    }

    /// <summary>
    /// The first link in the text is taken, with trailing punctuation dropped. Tracking parameters
    /// such as si, utm_*, s, ref_src and igsh are removed while t and the fragment are kept. A bare
    /// host gains https, the host is lowercased, the default port goes and empty query parts are
    /// removed. Path case is kept. javascript: and credentials in the address give no link.
    /// </summary>
    [Theory]
    [InlineData("Look: https://www.youtube.com/watch?v=abc123&si=XYZ&utm_source=share&t=42, thanks!", "https://www.youtube.com/watch?v=abc123&t=42")]
    [InlineData("(see https://x.com/user/status/123?s=20&ref_src=twsrc%5Etfw).", "https://x.com/user/status/123")]
    [InlineData("https://www.instagram.com/reel/C1/?igsh=MWQ1&utm_medium=copy_link#top", "https://www.instagram.com/reel/C1/#top")]
    [InlineData("youtu.be/abc?si=x", "https://youtu.be/abc")]
    [InlineData("https://Example.COM:443/Path?a=1&&b", "https://example.com/Path?a=1&b")]
    [InlineData("no link here", null)]
    [InlineData("javascript:alert(1) https://user:pw@example.com/", null)]
    public void PastedTextGivesItsFirstLinkWithoutTracking(string text, string? link) => Assert.Equal(link, Links.Extract(text));

    [Fact]
    public void CleanKeepsOnlyPlainWebAddresses()
    {
        // Leading space is trimmed and the inner space is percent-encoded.
        Assert.Equal("https://example.com/a%20b", Links.Clean(" https://example.com/a b"));
        // ftp, localhost, a literal IP address and an address over 2048 characters are each
        // refused.
        Assert.All(new[] { "ftp://example.com/f", "http://localhost/x", "https://127.0.0.1/", "https://example.com/" + new string('a', 2048) },
            link => Assert.Null(Links.Clean(link)));
    }

    [Theory]
    [InlineData("https://m.youtube.com/watch?v=1", "youtube")]
    [InlineData("https://youtube.com./x", "youtube")]
    [InlineData("https://www.x.com/a", "twitter")]
    [InlineData("https://vm.tiktok.com/x", "tiktok")]
    [InlineData("https://nottwitter.com/x", "")]
    [InlineData("not a link", "")]
    public void ServiceNamesTheSiteAndOnlyYouTubeOffersSubtitles(string link, string service)
    {
        Assert.Equal(service, Links.Service(link));
        // Subdomains and a trailing dot still name the service, but a host that only ends with the
        // name does not. The subtitle action is offered only for the youtube service.
        Assert.Equal(service == "youtube", DownloadActions.For(link).Any(a => a.Id == "dl.subs"));
    }

    [Fact]
    public void SafeFileNameStaysInItsFolder()
    {
        // Path parts are cut to the last name, a reserved device name becomes download, invalid
        // characters become underscores, trailing dots and spaces go, and null gives download.
        // Names are capped at 150 characters: 146 a's plus ".mp4" is 150, and "Ep. 5 " plus 144
        // b's is 150, so ". 5 …" is not kept as an extension.
        var cases = new (string? Suggested, string Name)[]
        {
            ("../../../startup/x.exe", "x.exe"), (@"..\..\evil.bat", "evil.bat"), ("con.txt", "download.txt"),
            ("a<b>:c?.mp4", "a_b__c_.mp4"), ("video. . ", "video"), (null, "download"),
            (new string('a', 300) + ".mp4", new string('a', 146) + ".mp4"),
            ("Ep. 5 " + new string('b', 154), "Ep. 5 " + new string('b', 144)),
        };
        Assert.All(cases, c => Assert.Equal(c.Name, Links.SafeFileName(c.Suggested)));
    }

    [Fact]
    public void AQueueStartsAndStopsOnItsDays()
    {
        // 2 March 2026 is a Monday. The schedule runs 9:00 to 17:00 on Mondays and Wednesdays.
        var monday = new DateTime(2026, 3, 2);
        var day = new Schedule(new TimeOnly(9, 0), new TimeOnly(17, 0), [DayOfWeek.Monday, DayOfWeek.Wednesday]);
        // At 8:00 on Monday the next start is 9:00 that day.
        Assert.Equal(monday.AddHours(9), day.NextStart(monday.AddHours(8)));
        Assert.Equal(monday.AddHours(17), day.NextStop(monday.AddHours(10)));
        // A time equal to now has passed; Tuesday is not an enabled day.
        Assert.Equal(monday.AddDays(2).AddHours(9), day.NextStart(monday.AddHours(9)));
        // At 18:00 Monday's stop has passed, so the next stop is Wednesday's.
        Assert.Equal(monday.AddDays(2).AddHours(17), day.NextStop(monday.AddHours(18)));
        // Once ignores the days, no days means every day, and one day comes round again a week on.
        Assert.Equal(monday.AddDays(1).AddHours(9), (day with { Once = true }).NextStart(monday.AddHours(10)));
        Assert.Equal(monday.AddDays(1).AddHours(9), (day with { Days = [] }).NextStart(monday.AddHours(10)));
        Assert.Equal(monday.AddDays(7).AddHours(9), (day with { Days = [DayOfWeek.Monday] }).NextStart(monday.AddHours(10)));
        // With no stop time there is no next stop.
        Assert.Null((day with { Stop = null }).NextStop(monday));
    }
}
