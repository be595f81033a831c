namespace QuameRix.Core;

using System.Text.Json;

/// <summary>The configuration the one wheel reads.</summary>
public sealed class UserSettings
{
    /// <summary>The language the whole interface speaks, and the dictionary it looks records up in.</summary>
    public string Language { get; set; } = "en";

    /// <summary>What convert opens with. Defaults are spaced out on purpose, so nothing near another wheel's mode.</summary>
    public Modifiers ConvertKeys { get; set; } = Modifiers.Shift;

    /// <summary>What tools opens with. It must differ from the other modes' chords.</summary>
    public Modifiers ToolsKeys { get; set; } = Modifiers.Shift | Modifiers.Alt;

    /// <summary>What share opens with.</summary>
    public Modifiers ShareKeys { get; set; } = Modifiers.Ctrl;

    /// <summary>The seed definitions the user has cut out. Kept as an inverse set rather than a kept set, so anything a later version adds needs no migration at all.</summary>
    public HashSet<string> DisabledPetals { get; set; } = new();

    /// <summary>Whether the wheel answers any chord at all. Off, <see cref="Mode" /> never names a mode.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>The favourited petals, by stable id. A favourite is a shortcut only: its converter and target stay in the group they belong to.</summary>
    public HashSet<string> Favourites { get; set; } = new();

    /// <summary>The user's order within a mode, by stable id. Absent means the order the seed definitions are declared in.</summary>
    public Dictionary<string, List<string>> PetalOrder { get; set; } = new();

    /// <summary>Each petal's last accepted options: option name to its value, written as text.</summary>
    public Dictionary<string, Dictionary<string, string>> LastOptions { get; set; } = new();

    /// <summary>The clipboard catcher's hotkey, in the form <see cref="QuameRix.Core.Hotkey" /> reads. Empty is none.</summary>
    public string ClipboardHotkey { get; set; } = "Ctrl+Alt+Shift+V";

    /// <summary>Whether the clickable orb is on its edge at all. Off, the orb is only ever where the wheel's own hotkey put it.</summary>
    public bool OrbEnabled { get; set; } = true;

    /// <summary>Which screen edge the orb lives on, when no free position has been saved.</summary>
    public OrbEdge OrbEdge { get; set; } = QuameRix.Core.OrbEdge.Right;

    /// <summary>How far along that edge it sits, 0 (top) through 1 (bottom). The default is above dead centre, so it is not in the way of the window it usually opens over.</summary>
    public double OrbAlong { get; set; } = 0.62;

    /// <summary>A free screen position the user dragged the orb to, when there is one. <see cref="int.MinValue" /> in either coordinate means there is none and the edge position is used.</summary>
    public int OrbScreenX { get; set; } = int.MinValue;

    /// <summary>See <see cref="OrbScreenX" />.</summary>
    public int OrbScreenY { get; set; } = int.MinValue;

    /// <summary>A key that opens the wheel at the orb, for someone who does not care to click it. Empty is no hotkey at all.</summary>
    public string OrbHotkey { get; set; } = "Ctrl+Alt+Space";

    /// <summary>The folder a file link from the download adapter is saved in. Empty means Downloads, resolved at the point of use. <see cref="OutputFolder" /> is file conversion's own and is not shared with this.</summary>
    public string DownloadFolder { get; set; } = "";

    /// <summary>Whether a finished file is saved into a folder named for its category (video, audio, and so on). One switch the whole adapter keeps to.</summary>
    public bool CategoryFolders { get; set; } = true;

    /// <summary>How many connections one file is fetched over. Anything outside one through sixteen is clamped.</summary>
    public int Connections { get; set; } = 8;

    /// <summary>Whether the adapter registers itself as the handler of its address scheme, so a page's own buttons reach it without a clipboard between.</summary>
    public bool RegisterProtocol { get; set; } = true;

    /// <summary>Whether the product sends this device's class and an anonymous installation token.</summary>
    public bool ShareUsage { get; set; } = true;

    /// <summary>Whether the user has been through the first screen.</summary>
    public bool OnboardingComplete { get; set; } = false;

    /// <summary>Whether the sound cues play.</summary>
    public bool SoundsEnabled { get; set; }

    /// <summary>Whether the agent starts with Windows.</summary>
    public bool StartWithWindows { get; set; }

    /// <summary>Whether the clipboard catcher is on.</summary>
    public bool ClipboardCatcher { get; set; }

    /// <summary>Where converted files are written.</summary>
    public string OutputFolder { get; set; }

    /// <summary>A mode's order, empty when none has been set.</summary>
    public IReadOnlyList<string> OrderFor(WheelMode mode)
        => PetalOrder.TryGetValue(mode.ToString(), out var order) ? order : new List<string>();

    /// <summary>The mode that owns a chord, if it owns one. A chord held now is answered by whichever mode holds it, and a chord no mode holds is held by nothing.</summary>
    public WheelMode? Mode(Modifiers keys)
    {
        // None never names a mode, even if a chord property were set to None, so a release of
        // every key can never open the wheel.
        if (!Enabled || keys == Modifiers.None)
        {
            return null;
        }

        // Tools is compared first, then Share, then Convert. Validate keeps the chords distinct,
        // so for stored settings the order only matters if the properties are changed afterwards
        // without validating.
        return keys == ToolsKeys ? WheelMode.Tools
            : keys == ShareKeys ? WheelMode.Share
            : keys == ConvertKeys ? WheelMode.Convert
            : null;
    }

    /// <summary>Refuses things an API written to it could turn into something odd. <see cref="Enabled" /> is deliberately not looked at: it is only the absence of <see cref="Mode" />'s answer, never a reason to refuse one.</summary>
    public void Validate()
    {
        // The three chords are checked together: each must be non-empty, use only Shift, Ctrl and
        // Alt, and differ from the other two, so Mode can never find two modes for one chord.
        var chords = new[] { ConvertKeys, ToolsKeys, ShareKeys };
        bool Bad(Modifiers k) => k == Modifiers.None || (k & ~(Modifiers.Shift | Modifiers.Ctrl | Modifiers.Alt)) != 0;
        if (chords.Any(Bad) || chords.Distinct().Count() != 3)
        {
            throw new ArgumentException("modifier-conflict");
        }

        if (Language != "en" && Language != "ar")
        {
            throw new ArgumentException("language");
        }

        // A relative folder would resolve against whatever the working directory is at the time of
        // use, so only fully qualified paths are accepted. Empty or whitespace means unset.
        if (!string.IsNullOrWhiteSpace(OutputFolder) && !Path.IsPathFullyQualified(OutputFolder))
        {
            throw new ArgumentException("output-folder");
        }

        // A JSON file can hold null for any of these, which replaces the initialiser's default;
        // restoring empty collections here spares every reader a null check.
        DisabledPetals ??= new();
        Favourites ??= new();
        PetalOrder ??= new();
        LastOptions ??= new();
        ClipboardHotkey ??= "";
        if (ClipboardHotkey.Length > 0 && Hotkey.Parse(ClipboardHotkey) is null)
        {
            throw new ArgumentException("hotkey-invalid");
        }

        OrbHotkey ??= "";
        // The orb hotkey must parse and must not equal the clipboard hotkey, since one key cannot
        // be registered for both. Two empty strings are allowed together, because the comparison
        // is only made when the orb hotkey is non-empty.
        if (OrbHotkey.Length > 0 && (Hotkey.Parse(OrbHotkey) is null || OrbHotkey == ClipboardHotkey))
        {
            throw new ArgumentException("hotkey-invalid");
        }

        // NaN or an infinity falls back to the default instead of being clamped, since Math.Clamp
        // would pass NaN through. For example, 1.4 becomes 1 and -0.2 becomes 0.
        OrbAlong = double.IsFinite(OrbAlong) ? Math.Clamp(OrbAlong, 0, 1) : 0.62;
        DownloadFolder ??= "";
        // Connections is clamped rather than refused, so 0 becomes 1 and 40 becomes 16 without
        // failing validation.
        Connections = Math.Clamp(Connections, 1, 16);
        if (DownloadFolder.Length > 0 && !Path.IsPathFullyQualified(DownloadFolder))
        {
            throw new ArgumentException("output-folder");
        }
    }
}

/// <summary>Where the one wheel's settings live.</summary>
public sealed class SettingsStore
{
    /// <summary>Opens the store at a path.</summary>
    public SettingsStore(string path) => this.path = path;

    private readonly string path;

    /// <summary>The stored settings: defaults when there are none, or when they cannot be read at all. A file that no longer reads is defaults, not an error, because the wheel's companion has to be able to start without it.</summary>
    public UserSettings Load()
    {
        try
        {
            // A file holding the JSON literal null deserialises to null, which is treated like a
            // missing file.
            var settings = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(path)) ?? new UserSettings();
            // Settings that parse but break a rule are discarded whole, through the
            // ArgumentException filter below, rather than partly kept.
            settings.Validate();
            return settings;
        }
        catch (Exception exception) when (exception is IOException or JsonException or ArgumentException or UnauthorizedAccessException)
        {
            return new UserSettings();
        }
    }

    /// <summary>Writes the settings out, atomically, through a temporary file.</summary>
    public void Save(UserSettings settings)
    {
        // Validating before anything touches disk means an invalid object throws here and the
        // existing file stays as it was.
        settings.Validate();
        Write(path, settings);
    }

    /// <summary>Reads a json file back: null when it is missing or cannot be read. The recent list and the usage and crash files load this way.</summary>
    internal static T? Read<T>(string path) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path));
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Writes a value out as json, atomically, through a temporary file. The recent list and the usage and crash files save this way too.</summary>
    internal static void Write<T>(string path, T value)
    {
        // GetFullPath makes a bare file name resolve to a real directory, so GetDirectoryName does
        // not return an empty string to CreateDirectory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // A fresh name for each save keeps two concurrent saves from writing into the same staging
        // file.
        var staged = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(staged, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
            // The replacement happens in one move, so a reader sees either the old file or the
            // complete new one, never a half-written file.
            File.Move(staged, path, overwrite: true);
        }
        finally
        {
            // After a successful move the staged file no longer exists. It remains only if the
            // write or the move failed, and is then removed.
            if (File.Exists(staged))
            {
                File.Delete(staged);
            }
        }
    }
}
