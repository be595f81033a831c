using System.Windows;
using System.Windows.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using WinRT.Interop;

namespace QuameRix.Win;

// The system share sheet, for converted files. Windows brokers the transfer to
// the app the user picks.
internal sealed class ShareService : IDisposable
{
    private readonly nint hwnd;
    private readonly DataTransferManager manager;
    private IReadOnlyList<IStorageItem> items = Array.Empty<IStorageItem>();

    public ShareService(Window owner)
    {
        // EnsureHandle creates the window handle if the owner has not been shown yet, which the
        // share interop needs.
        hwnd = new WindowInteropHelper(owner).EnsureHandle();
        manager = DataTransferManagerInterop.GetForWindow(hwnd);
        // Paired with the unsubscribe in Dispose; the manager is per window.
        manager.DataRequested += Requested;
    }

    public async Task ShowAsync(string[] paths)
    {
        // StorageFiles are resolved here, before the sheet opens; the request
        // event then only hands them over.
        var done = new List<IStorageItem>();
        foreach (var path in paths)
            done.Add(await StorageFile.GetFileFromPathAsync(path));

        // Replaced only after every file resolved, so the sheet never gets a partial set.
        items = done;
        DataTransferManagerInterop.ShowShareUIForWindow(hwnd);
    }

    private void Requested(DataTransferManager sender, DataRequestedEventArgs args)
    { args.Request.Data.Properties.Title = "QuameRix"; args.Request.Data.SetStorageItems(items); }

    public void Dispose() => manager.DataRequested -= Requested;
}
