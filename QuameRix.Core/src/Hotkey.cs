namespace QuameRix.Core;

/// <summary>
/// A system-wide shortcut as the settings store it, e.g. "Ctrl+Alt+Space": modifiers and one
/// key joined by '+'. <see cref="Modifiers"/> holds the Win32 MOD_ bits and <see cref="Key"/>
/// the virtual-key code, as RegisterHotKey takes them.
/// </summary>
public sealed class Hotkey
{
    private Hotkey(uint modifiers, uint key) => (Modifiers, Key) = (modifiers, key);

    /// <summary>MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_WIN = 8.</summary>
    public uint Modifiers { get; }

    public uint Key { get; }

    /// <summary>The shortcuts Settings offers; "" is off.</summary>
    public static string[] Presets { get; } =
        ["", "Ctrl+Alt+Shift+V", "Ctrl+Alt+Space", "Ctrl+Shift+Space", "Ctrl+Alt+V", "Ctrl+Alt+Q", "Win+Shift+V"];

    /// <summary>
    /// Null for text that is no usable shortcut: no key, an unknown or repeated part, or no
    /// Ctrl, Alt or Win, since a bare or Shift-only key would take over typing. Keys are a
    /// letter, a digit, F1 to F24 or Space; case does not matter.
    /// </summary>
    public static Hotkey? Parse(string text)
    {
        uint modifiers = 0;
        uint? key = null;
        foreach (var part in (text ?? "").Split('+', StringSplitOptions.TrimEntries))
        {
            uint bit = part.ToLowerInvariant() switch
            {
                "alt" => 1,
                "ctrl" or "control" => 2,
                "shift" => 4,
                "win" => 8,
                _ => 0,
            };
            if (bit != 0)
            {
                if ((modifiers & bit) != 0 || key is not null) return null;
                modifiers |= bit;
            }
            else if (key is not null || (key = KeyCode(part.ToUpperInvariant())) is null) return null;
        }
        return key is { } k && (modifiers & (1 | 2 | 8)) != 0 ? new Hotkey(modifiers, k) : null;
    }

    private static uint? KeyCode(string name) => name switch
    {
        "SPACE" => 0x20,
        [var c] when c is >= 'A' and <= 'Z' or >= '0' and <= '9' => c,
        ['F', ..] when int.TryParse(name[1..], out var f) && f is >= 1 and <= 24 => (uint)(0x6F + f),
        _ => null,
    };
}
