using System.Windows;
using QuameRix.Core;

namespace QuameRix.Win;

/// <summary>
/// Licence records kept outside the settings file, one file per key in this
/// user's data folder, sealed with DPAPI for the current user. Entropy ties the
/// blobs to this app. Writes go to a temp file that then replaces the record.
/// </summary>
internal sealed class WindowsLicenseStore : ILicenseStore
{
    /// <summary>
    /// Blobs sealed with this entropy only unseal with the same bytes, so changing it makes every
    /// stored record read as absent.
    /// </summary>
    private static readonly byte[] Entropy = "quamerix-win:licence:v1"u8.ToArray();

    private readonly string folder = Path.Combine(App.DataFolder, "licence");

    /// <summary>
    /// The key becomes part of a file name, so it must be a valid file name.
    /// </summary>
    private string PathFor(string key) => Path.Combine(folder, key + ".bin");

    // A missing or unreadable record reads as absent.
    public string? Get(string key)
    {
        try
        {
            var path = PathFor(key);
            if (!File.Exists(path)) return null;
            return System.Text.Encoding.UTF8.GetString(
                System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException)
        {
            // A blob from another user or other entropy fails to unseal and is treated like a
            // missing record.
            return null;
        }
    }

    public void Set(string key, string? value)
    {
        try
        {
            Directory.CreateDirectory(folder);
            var path = PathFor(key);
            if (value is null)
            {
                // A null value deletes the record; deleting one that does not exist is not an
                // error.
                if (File.Exists(path)) File.Delete(path);
                return;
            }
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, System.Security.Cryptography.ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(value), Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            // Writing the temp file first and then replacing means a failed write leaves the
            // previous record intact.
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException)
        {
            // Failures are only logged; the caller is not told the value was not stored.
            Log.Write("Licence store: " + ex.Message);
        }
    }

    /// <summary>
    /// The machine GUID Windows assigns at install, read from the 64-bit registry
    /// view. When it cannot be read, the computer name stands in.
    /// </summary>
    public static string MachineGuid()
    {
        try
        {
            // The 64-bit view is asked for explicitly so a 32-bit process does not read the
            // redirected registry key.
            using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var crypto = key.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography");
            if (crypto?.GetValue("MachineGuid") is string guid && guid.Length > 0)
                return guid;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException) { }
        // An empty or unreadable GUID falls back to the computer name, which can differ between
        // machines with the same name only by coincidence.
        return Environment.MachineName;
    }
}
