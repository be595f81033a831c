/*
 * Installs a low-level mouse hook on a dedicated background thread, which records left-button
 * presses, release times and whether the cursor has moved more than 12 pixels from the press
 * point. A 30 ms dispatcher timer on the UI thread reads that shared state along with the current
 * keys and settings. Once a drag develops, the timer opens a wheel window through the supplied
 * factory, then keeps updating its mode and position. It dismisses the wheel on release, on Escape
 * or when no mode applies. Dispose stops the timer, closes the wheel and posts a quit message so
 * the hook thread unhooks and exits.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Threading;
using QuameRix.Core;

namespace QuameRix.Win;

/// <summary>Watches the mouse globally and shows the wheel once a left-button drag develops.</summary>
internal sealed class DragMonitor : IDisposable
{
    private const int WhMouseLl = 14;
    private const int WmMouseMove = 0x0200;
    private const int WmLButtonDown = 0x0201;
    private const int WmLButtonUp = 0x0202;
    private const int VkLButton = 0x01;
    private const int VkEscape = 0x1B;

    private readonly Dispatcher ui;
    private readonly DispatcherTimer timer;
    private readonly Func<UserSettings> settings;
    /// <summary>
    /// Factory that gets the initial mode and a callback that re-reads the current mode from
    /// settings and keys.
    /// </summary>
    private readonly Func<WheelMode, Func<WheelMode?>, WheelWindow> openProbe;
    /// <summary>
    /// Kept in a field so the delegate stays reachable while Windows holds a pointer to it.
    /// </summary>
    private Native.HookProc? callback;
    private nint hook;
    private Thread? thread;
    private uint threadId;

    /// <summary>
    /// These flags are written on the hook thread and read by Tick on the UI thread. Suppressed
    /// blocks the wheel until the next left-button press clears it.
    /// </summary>
    private volatile bool pressed;
    private volatile bool moved;
    private volatile bool suppressed;
    /// <summary>
    /// UTC ticks of the last release, accessed through Interlocked because a 64-bit value is shared
    /// across threads.
    /// </summary>
    private long releasedTicks;
    private Native.Point origin;

    private WheelWindow? wheel;

    public event Action<Native.Point>? LeftDown;

    public DragMonitor(
        Func<UserSettings> settings,
        Func<WheelMode, Func<WheelMode?>, WheelWindow> openProbe
    )
    {
        this.settings = settings;
        this.openProbe = openProbe;
        // Captures the constructing thread's dispatcher, so the monitor must be constructed on the
        // UI thread.
        this.ui = Dispatcher.CurrentDispatcher;
        this.timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
    }

    public void Start()
    {
        // Lets Start wait until the hook thread has either installed the hook or recorded why it
        // could not.
        using var ready = new ManualResetEventSlim();
        Exception? failure = null;
        thread = new Thread(() =>
        {
            threadId = GetCurrentThreadId();
            callback = Hook;
            hook = Native.SetWindowsHookEx(WhMouseLl, callback, Native.GetModuleHandle(null), 0);
            if (hook == 0)
                failure = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            ready.Set();
            if (hook == 0)
                return;
            // GetMessage returns 0 on WM_QUIT and -1 on error, so either ends the loop and leads
            // to unhooking.
            while (GetMessage(out var queued, 0, 0, 0) > 0)
            {
                TranslateMessage(ref queued);
                DispatchMessage(ref queued);
            }
            Native.UnhookWindowsHookEx(hook);
            hook = 0;
        })
        {
            IsBackground = true,
            Name = "QuameRix mouse hook",
            Priority = ThreadPriority.AboveNormal,
        };
        thread.Start();
        // Waits at most five seconds; a hook failure is then rethrown on the caller's thread.
        ready.Wait(TimeSpan.FromSeconds(5));
        if (failure is not null)
            throw failure;
        timer.Tick += Tick;
        timer.Start();
        Log.Write($"Drag monitor started (hook thread {threadId})");
    }

    // Low level hooks run on the thread that installed them, so this thread has
    // to pump messages or Windows drops the hook.
    private nint Hook(int code, nint message, nint data)
    {
        // Negative codes are passed straight on without being inspected.
        if (code >= 0)
        {
            if ((int)message == WmLButtonDown)
            {
                origin = Marshal.PtrToStructure<Native.MouseData>(data).Point;
                pressed = true;
                moved = false;
                suppressed = false;
                // Copied to a local so the queued UI callback reports this press even if origin
                // changes later.
                var at = origin;
                if (LeftDown is not null)
                    ui.BeginInvoke(() => LeftDown?.Invoke(at));
            }
            else if ((int)message == WmMouseMove && pressed && !moved)
            {
                var point = Marshal.PtrToStructure<Native.MouseData>(data).Point;
                // Uses Manhattan distance: moving from (100,100) to (108,105) gives 8+5=13, which
                // exceeds 12, so it counts as a drag.
                if (Math.Abs(point.X - origin.X) + Math.Abs(point.Y - origin.Y) > 12)
                    moved = true;
            }
            else if ((int)message == WmLButtonUp)
            {
                pressed = false;
                Interlocked.Exchange(ref releasedTicks, DateTime.UtcNow.Ticks);
            }
        }
        // Every event is passed on, so the hook observes input without consuming it.
        return Native.CallNextHookEx(hook, code, message, data);
    }

    private WheelMode? CurrentMode() => settings().Mode(Native.Keys);

    private string lastState = "";

    private void Trace(string state)
    {
        if (state == lastState)
            return;
        lastState = state;
    }

    private void Tick(object? sender, EventArgs args)
    {
        var current = wheel;
        // A wheel that has delivered its result suppresses the rest of this drag, so it cannot
        // reopen.
        if (current?.Delivered == true)
        {
            wheel = null;
            suppressed = true;
            return;
        }
        else if (current is { IsLoaded: true, IsVisible: false })
        {
            wheel = null;
        }

        var mode = CurrentMode();
        if (Native.Down(VkEscape))
            suppressed = true;
        // Grace period after release: if the release was at t=0, a tick at 120 ms returns early
        // and keeps the wheel open, while a tick at 180 ms goes on to dismiss it.
        if (
            !pressed
            && wheel is not null
            && DateTime.UtcNow - new DateTime(Interlocked.Read(ref releasedTicks), DateTimeKind.Utc) < TimeSpan.FromMilliseconds(150)
            && mode is not null
            && !suppressed
        )
            return;
        // Requires both the hook's pressed flag and the live key state, with a mode and no
        // suppression.
        if (!(pressed && Native.Down(VkLButton) && mode is not null && !suppressed))
        {
            Trace($"idle pressed={pressed} button={Native.Down(VkLButton)} mode={mode?.ToString() ?? "-"} suppressed={suppressed}");
            wheel?.Dismiss();
            wheel = null;
            return;
        }

        if (!moved)
        {
            // Polls the cursor too, so movement is caught even when the hook has not yet flagged
            // it.
            if (!Native.GetCursorPos(out var cursor)
                || Math.Abs(cursor.X - origin.X) + Math.Abs(cursor.Y - origin.Y) <= 12)
            {
                Trace("pressed, not moved yet");
                return;
            }
            moved = true;
        }

        if (wheel is null)
        {
            Trace($"probe {mode}");
            // Only opens the wheel on this tick; later ticks update its mode and make it follow
            // the probe.
            wheel = openProbe(mode.Value, CurrentMode);
            return;
        }

        wheel.SetMode(mode.Value);
        wheel.FollowProbe();
    }

    [DllImport("user32.dll")]
    private static extern int GetMessage(out Msg msg, nint hwnd, uint min, uint max);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref Msg msg);

    [DllImport("user32.dll")]
    private static extern nint DispatchMessage(ref Msg msg);

    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint thread, uint msg, nint w, nint l);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    /// <summary>
    /// Mirrors the layout of the Win32 MSG structure for the message loop.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public nint Hwnd;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public Native.Point Point;
    }

    public void Dispose()
    {
        timer.Stop();
        timer.Tick -= Tick;
        wheel?.Close();
        // A zero thread id means the hook thread never started, so there is no loop to quit.
        if (threadId is not 0)
            PostThreadMessage(threadId, 0x0012, 0, 0); // WM_QUIT
        thread?.Join(1000);
        GC.KeepAlive(callback);
    }
}
