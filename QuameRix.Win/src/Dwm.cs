/*
 * Sets dark mode and the round corner preference on a window through DWM. Where the system allows
 * it, it then extends the frame over the client area under the chosen backdrop; otherwise it
 * paints the solid navy page. Calls made before a handle exists wait for SourceInitialized.
 */
using System.Windows;
using System.Windows.Interop;
namespace QuameRix.Win;

/// <summary>Windows 11 window material: rounded corners via DWM, optionally with Mica/Acrylic
/// backdrop on top of the themed surfaces.</summary>
internal static class Dwm
{
    public enum Backdrop { Mica = 2, Acrylic = 3 }

    private const int UseImmersiveDarkMode = 20;
    private const int CornerPreference = 33;
    private const int SystemBackdropType = 38;

    public static void Apply(Window window, Backdrop backdrop)
    {
        // Only once a native handle exists.
        if (new WindowInteropHelper(window).Handle == 0)
        {
            // The deferred Apply runs after SourceInitialized, when the handle is non-zero, so it
            // applies the attributes instead of deferring again.
            window.SourceInitialized += (_, _) => Apply(window, backdrop);
            return;
        }
        var hwnd = new WindowInteropHelper(window).Handle;
        int dark = 1;
        Native.DwmSetWindowAttribute(hwnd, UseImmersiveDarkMode, ref dark, sizeof(int));
        int round = 2;
        Native.DwmSetWindowAttribute(hwnd, CornerPreference, ref round, sizeof(int));

        // The backdrop needs support, transparency turned on and high contrast off. If any check
        // fails, the window keeps the opaque Navy.Page.
        if (SystemLook.SupportsBackdrop && SystemLook.TransparencyEnabled
            && !SystemParameters.HighContrast)
        {
            // Backdrop over a transparent ground.
            window.Background = Navy.WindowTint;
            var source = HwndSource.FromHwnd(hwnd);
            if (source?.CompositionTarget is { } ct) ct.BackgroundColor = System.Windows.Media.Colors.Transparent;

            // Margins of -1 extend the frame over the whole client area, so the backdrop shows
            // through the transparent composition ground.
            var margins = new Native.Margins { Left = -1, Right = -1, Top = -1, Bottom = -1 };
            Native.DwmExtendFrameIntoClientArea(hwnd, ref margins);
            int type = (int)backdrop;
            Native.DwmSetWindowAttribute(hwnd, SystemBackdropType, ref type, sizeof(int));
        }
        else
        {
            window.Background = Navy.Page;
        }
    }
}
