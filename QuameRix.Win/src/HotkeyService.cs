/*
 * Registers system-wide hotkeys against a hidden message window and runs the bound action when
 * WM_HOTKEY arrives with its id. Register and Clear share the id-to-action map, and Dispose
 * unregisters every id before destroying the window.
 */
using System.Windows.Interop;
using QuameRix.Core;
namespace QuameRix.Win;

/// <summary>System-wide hotkeys via RegisterHotKey on a hidden message-only window. Failures
/// just mean the combination is taken by another app; never fatal.</summary>
internal sealed class HotkeyService : IDisposable
{
    private readonly HwndSource source;
    private readonly Dictionary<int, Action> actions = new();
    private int nextId = 0xA000;

    public HotkeyService()
    {
        // A parent of -3 is HWND_MESSAGE, so the window is never shown and only receives messages.
        source = new(new HwndSourceParameters("QuameRix.Hotkeys")
        {
            ParentWindow = new IntPtr(-3), WindowStyle = 0
        });
        source.AddHook(Hook);
    }

    /// <summary>Registers one binding. False = taken.</summary>
    public bool Register(string text, Action action)
    {
        var h = Hotkey.Parse(text);
        if (h is null) return false;
        // The id advances on every attempt, including ones that fail, so no id is handed out
        // twice.
        int id = nextId++;
        if (!Native.RegisterHotKey(source.Handle, id, h.Modifiers | Native.ModNoRepeat, h.Key))
            return false;
        actions[id] = action;
        return true;
    }

    public void Clear()
    {
        foreach (var id in actions.Keys)
            Native.UnregisterHotKey(source.Handle, id);
        actions.Clear();
    }

    private nint Hook(nint hwnd, int msg, nint w, nint l, ref bool handled)
    {
        // wParam carries the registered id. Ids missing from the map are left unhandled.
        if (msg == Native.WmHotkey && actions.TryGetValue((int)w, out var a))
        {
            handled = true;
            a();
        }
        return 0;
    }

    public void Dispose()
    {
        Clear();
        source.Dispose();
    }
}
