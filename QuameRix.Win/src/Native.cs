/*
 * Declares Win32 entry points, structures and constants for hooks, key state, per-monitor DPI,
 * window styles, DWM attributes, hotkeys and known-folder lookup, plus a few managed wrappers
 * around them. Down and Keys poll the current key state on each call. ScaleAt and DownloadsFolder
 * turn native results into managed values and fall back to defaults when a DLL or lookup fails.
 * MakeNoActivateTool edits a window's extended style bits in place.
 */
using System.Runtime.InteropServices;
using QuameRix.Core;

namespace QuameRix.Win;

internal static class Native
{
    /// <summary>
    /// The delegate passed to SetWindowsHookEx must stay referenced by the caller for as long as
    /// the hook is installed, or the garbage collector can reclaim it while native code still calls
    /// it.
    /// </summary>
    internal delegate nint HookProc(int code, nint wParam, nint lParam);

    // Kept isolated so the platform bridge remains reviewable; every signature follows Win32.
    [DllImport("user32.dll", SetLastError = true)] internal static extern nint SetWindowsHookEx(int id, HookProc callback, nint module, uint thread);
    [DllImport("user32.dll")] internal static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] internal static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] internal static extern nint GetModuleHandle(string? name);
    [DllImport("user32.dll")] internal static extern short GetAsyncKeyState(int key);
    /// <summary>
    /// Two ints in sequential layout, so the struct can be passed by value to MonitorFromPoint and
    /// filled by GetCursorPos.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct Point { public int X, Y; }

    /// <summary>
    /// The high bit 0x8000 of the returned short is set while the key is held down at the moment of
    /// the call.
    /// </summary>
    internal static bool Down(int key) => (GetAsyncKeyState(key) & 0x8000) != 0;

    /// <summary>Live polling: callers never miss a release between events.</summary>
    internal static QuameRix.Core.Modifiers Keys => (Down(0x11) ? QuameRix.Core.Modifiers.Ctrl : 0) | (Down(0x10) ? QuameRix.Core.Modifiers.Shift : 0) | (Down(0x12) ? QuameRix.Core.Modifiers.Alt : 0);
    // Per-monitor awareness: the scale comes from the DPI of the monitor under the point,
    // so tools adapt per monitor and never compound a global scale twice.
    [DllImport("shcore.dll")] internal static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);
    [DllImport("user32.dll")] internal static extern bool GetCursorPos(out Point point);
    [DllImport("user32.dll")] internal static extern nint MonitorFromPoint(Point point, uint flags);
    internal static double ScaleAt(Point point)
    {
        // The scale is the monitor's horizontal DPI divided by 96, so 144 DPI gives 1.5; a
        // non-zero result code or a DPI of 0 falls back to 1.0.
        try { return GetDpiForMonitor(MonitorFromPoint(point, 2), 0, out var dpiX, out _) == 0 && dpiX > 0 ? dpiX / 96.0 : 1.0; }
        catch (DllNotFoundException) { return 1.0; } // no shcore (pre-8.1): no per-monitor physical pixels exist
        catch (EntryPointNotFoundException) { return 1.0; }
    }

    // No-activate tool windows: a popup never steals focus and, when clicked, never re-activates another app.
    [DllImport("user32.dll")] internal static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] internal static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] internal static extern nint GetWindowLongPtr(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] internal static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
    [DllImport("dwmapi.dll")] internal static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
    [DllImport("dwmapi.dll")] internal static extern int DwmExtendFrameIntoClientArea(nint hwnd, ref Margins margins);
    [DllImport("user32.dll")] internal static extern bool DestroyIcon(nint icon);
    [DllImport("user32.dll", SetLastError = true)] internal static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] internal static extern bool UnregisterHotKey(nint hwnd, int id);
    [StructLayout(LayoutKind.Sequential)] internal struct Margins { public int Left, Right, Top, Bottom; }
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] internal static extern int SHGetKnownFolderPath(ref Guid id, uint flags, nint token, out nint path);
    [DllImport("ole32.dll")] internal static extern void CoTaskMemFree(nint pointer);
    internal static string DownloadsFolder()
    {
        // Identifier of the known folder passed to the shell lookup below.
        var id = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        try
        {
            // A result of zero means success, and only then is a native string returned; the
            // finally block frees it with CoTaskMemFree even if the conversion throws.
            if (SHGetKnownFolderPath(ref id, 0, 0, out var path) == 0)
            {
                try { var value = Marshal.PtrToStringUni(path); if (!string.IsNullOrEmpty(value)) return value; }
                finally { CoTaskMemFree(path); }
            }
        }
        catch (DllNotFoundException) { }
        // Fallback used when the lookup fails, returns an empty string or shell32 is missing: a
        // Downloads folder under the user profile.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    internal static void MakeNoActivateTool(nint hwnd, bool clickThrough = false)
    {
        // The existing extended styles are kept, and the tool-window and no-activate bits are
        // added on every call.
        long exStyle = GetWindowLongPtr(hwnd, GwlExStyle) | WsExToolWindow | WsExNoActivate;
        // The transparent bit is set or cleared explicitly, so calling again with clickThrough
        // false turns click-through back off.
        if (clickThrough) exStyle |= WsExTransparent; else exStyle &= ~WsExTransparent;
        SetWindowLongPtr(hwnd, GwlExStyle, (nint)exStyle);
    }
    internal const int GwlExStyle = -20;
    /// <summary>
    /// Extended window style bits, read and written through the GwlExStyle index.
    /// </summary>
    internal const long WsExToolWindow = 0x80, WsExNoActivate = 0x08000000L, WsExTopmost = 0x8, WsExTransparent = 0x20;
    /// <summary>
    /// Flags for SetWindowPos, combined with bitwise or.
    /// </summary>
    internal const uint SwpNoSize = 0x1, SwpNoMove = 0x2, SwpNoZOrder = 0x4, SwpNoActivate = 0x10, SwpShowWindow = 0x40;
    internal const int WmMouseActivate = 0x21, MaNoActivate = 3;
    internal const int WmDpiChanged = 0x2E0, WmHotkey = 0x0312;
    internal const uint ModNoRepeat = 0x4000;
    internal const nint HwndTopmost = -1;
    internal const int VkEscape = 0x1B;

    /// <summary>
    /// Field order and sizes must match the structure the low-level mouse hook passes through
    /// lParam; nuint keeps Extra pointer-sized.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct MouseData
    {
        public Point Point;
        public uint Mouse;
        public uint Flags;
        public uint Time;
        public nuint Extra;
    }
    internal const int WmSettingChange = 0x001A;

    /// <summary>
    /// Hook id and mouse message values checked in the low-level mouse hook callback.
    /// </summary>
    internal const int WhMouseLl = 14;
    internal const int MouseMove = 0x0200, LeftDown = 0x0201, LeftUp = 0x0202;
}
