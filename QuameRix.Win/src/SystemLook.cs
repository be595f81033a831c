using System.Windows;
using Windows.System.Power;
using QuameRix.Core;

namespace QuameRix.Win;

/// <summary>The few questions the panel asks before it paints: do animations play, does
/// glass draw, and does text carry the structure on its own.</summary>
internal static class SystemLook
{
    /// <summary>Reads a DWORD under HKCU, falling back when the key or value is missing.</summary>
    private static int ReadDword(string key, string name, int fallback)
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key);
            // Only REG_DWORD values, which come back as int, are used. A value of any other type
            // falls back as if it were missing.
            return k?.GetValue(name) is int v ? v : fallback;
        }
        catch (Exception) { return fallback; }
    }

    /// <summary>The transparency-effects toggle — a preference of its own, distinct from
    /// the capability check: off here means plain fills even where glass can draw.</summary>
    public static bool TransparencyEnabled =>
        ReadDword(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "EnableTransparency", 1) != 0;

    public static bool AppsLight =>
        ReadDword(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "AppsUseLightTheme", 0) != 0;

    public static bool TaskbarLight =>
        ReadDword(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "SystemUsesLightTheme", 0) != 0;

    public static bool BatterySaver
    {
        // Outside a supported WinRT context this query can throw. In that case battery saver is
        // reported as off, so motion is not cut back.
        get { try { return PowerManager.EnergySaverStatus == EnergySaverStatus.On; } catch (Exception) { return false; } }
    }

    /// <summary>
    /// Build 22621 is the OS threshold the backdrop check relies on. Earlier builds get plain
    /// fills.
    /// </summary>
    public static bool SupportsBackdrop => Environment.OSVersion.Version.Build >= 22621;

    public static MotionPlan Plan => Motion.Plan(
        SystemParameters.ClientAreaAnimation, // the OS-wide animation toggle, live
        TransparencyEnabled,
        SystemParameters.HighContrast,
        BatterySaver);
}
