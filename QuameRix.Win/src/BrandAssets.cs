using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Drawing = System.Drawing;
namespace QuameRix.Win;

/// <summary>The brand mark and icons, shipped as assets. The tray icon follows the taskbar's
/// own mode rather than the apps' mode.</summary>
internal static class BrandAssets
{
    public static Drawing.Icon TrayIcon()
    {
        // The tray icon follows the taskbar's own light or dark mode, checked only when this is
        // called.
        var name = SystemLook.TaskbarLight ? "tray-light.ico" : "tray-dark.ico";
        using var stream = Application
            .GetResourceStream(new Uri($"pack://application:,,,/Brand/{name}")).Stream;
        // The icon is scaled to the system small-icon size so it stays sharp at the current DPI.
        return new Drawing.Icon(stream, System.Windows.Forms.SystemInformation.SmallIconSize);
    }
    private static ImageSource Load(string name)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri($"pack://application:,,,/Brand/{name}");
        // OnLoad reads the whole image at EndInit, so nothing stays open after loading.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }

    public static ImageSource Mark { get; } = Load("mark.png");
    public static ImageSource AppIcon { get; } = Load("app-256.png");
}
