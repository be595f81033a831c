using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using QuameRix.Core;

namespace QuameRix.Win;

/// <summary>Turns the clipboard into an ad-hoc payload: file list, link, or image. Images
/// are written to Pictures\QuameRix\Clipboard so drag-out has a real file to carry.</summary>
internal static class ClipboardInput
{
    public static WheelPayload? Read()
    {
        try
        {
            if (Clipboard.ContainsFileDropList())
            {
                // Paths that no longer exist are dropped. A list with none left gives null and
                // does not fall through to text.
                var files = Clipboard.GetFileDropList()!.Cast<string>().Where(File.Exists).ToArray();
                return files.Length > 0 ? WheelPayload.ForFiles(files) : null;
            }
            // Text that holds no link is skipped, so an image on the clipboard is still tried.
            if (Clipboard.ContainsText() && Links.Extract(Clipboard.GetText()) is { } link)
                return WheelPayload.ForLink(link);

            // The "PNG" slot is read first as a stream; GetImage is the fallback.
            byte[]? png = null;
            if (Clipboard.GetData("PNG") is MemoryStream s)
                png = s.ToArray();
            else if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } image)
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                using var ms = new MemoryStream();
                encoder.Save(ms);
                png = ms.ToArray();
            }
            if (png is null) return null;

            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                "QuameRix", "Clipboard");
            Directory.CreateDirectory(dir);
            // The file name is timestamped to the millisecond, so two saves within the same
            // second keep their own files.
            var path = Path.Combine(dir,
                $"Clipboard {DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss.fff", CultureInfo.InvariantCulture)}.png");
            File.WriteAllBytes(path, png);
            return WheelPayload.ForFiles([path]);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException
            or IOException or UnauthorizedAccessException)
        {
            // Only clipboard and file errors are swallowed. Any other exception still reaches the
            // caller.
            return null;        // Clipboard locked by another process; user action, non-fatal
        }
    }
}
