/*
 * Passes the id of the process that owns each new foreground window to one listener. Install
 * starts the hook thread and blocks until that thread has set up its queue and hook, or has
 * failed. Uninstall posts WM_QUIT to that thread and waits for it to end; the thread removes the
 * hook on its way out. Both methods take the same lock, so an install and an uninstall never run
 * at the same time.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace TunerHelper;

/// <summary>
/// Reports foreground changes through user32's SetWinEventHook. The hook lives on its own thread,
/// which runs the message loop that the out-of-context callback needs.
/// </summary>
public class WinEventHook
{
    private const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    private const uint WINEVENT_OUTOFCONTEXT = 0x0000;
    private const uint WM_QUIT = 0x0012;
    private const uint PM_NOREMOVE = 0x0000;

    private delegate void WinEventDelegate(IntPtr hWinEventHook, uint eventType, IntPtr hwnd, int idObject,
        int idChild, uint dwEventThread, uint dwmsEventTime);

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        public IntPtr hwnd;
        public uint message;
        public UIntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public int ptX;
        public int ptY;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr hmodWinEventProc,
        WinEventDelegate lpfnWinEventProc, uint idProcess, uint idThread, uint dwFlags);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(IntPtr hWinEventHook);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax,
        uint wRemoveMsg);

    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint idThread, uint msg, UIntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    private readonly object _lock = new();
    // Kept in a field so the delegate isn't collected while user32 holds it.
    private readonly WinEventDelegate _callback;
    private IWinEventHookListener _listener;
    private Thread _thread;
    private uint _threadId;

    public WinEventHook()
    {
        _callback = OnWinEvent;
    }

    public void Install(IWinEventHookListener listener)
    {
        lock (_lock)
        {
            // A second Install while the thread exists is ignored and keeps the first listener.
            if (_thread != null) return;
            _listener = listener;
            var ready = new ManualResetEventSlim();
            _thread = new Thread(() => HookLoop(ready)) { IsBackground = true, Name = "WinEventHook" };
            _thread.Start();
            // Blocks until HookLoop signals; without this wait, Uninstall could post WM_QUIT
            // before _threadId is set or before the thread's queue exists.
            ready.Wait();
        }
    }

    public void Uninstall()
    {
        lock (_lock)
        {
            if (_thread == null) return;
            try
            {
                PostThreadMessage(_threadId, WM_QUIT, UIntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception)
            {
                // The loop never started (no user32): the thread has already ended.
            }
            // Join waits for the finally block in HookLoop, so the hook is removed before
            // Uninstall returns and a later Install can start a fresh thread.
            _thread.Join();
            _thread = null;
            _listener = null;
        }
    }

    private void HookLoop(ManualResetEventSlim ready)
    {
        var hook = IntPtr.Zero;
        try
        {
            _threadId = GetCurrentThreadId();
            // Creates this thread's message queue before Install returns, so WM_QUIT can reach it.
            PeekMessage(out _, IntPtr.Zero, 0, 0, PM_NOREMOVE);
            hook = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, IntPtr.Zero, _callback, 0, 0,
                WINEVENT_OUTOFCONTEXT);
            ready.Set();
            // GetMessage returns 0 for WM_QUIT and -1 on error, and either one ends the loop. The
            // body is empty because the hook callbacks are delivered from inside GetMessage.
            while (GetMessage(out _, IntPtr.Zero, 0, 0) > 0)
            {
            }
        }
        catch (Exception e)
        {
            Tuner.Log.Instance.Error("Unable to watch the foreground window.", e);
        }
        finally
        {
            if (hook != IntPtr.Zero) UnhookWinEvent(hook);
            // Set again here so Install is released even when an exception came before the first
            // Set; setting it twice is harmless.
            ready.Set();
        }
    }

    private void OnWinEvent(IntPtr hWinEventHook, uint eventType, IntPtr hwnd, int idObject, int idChild,
        uint dwEventThread, uint dwmsEventTime)
    {
        // Foreground events that carry no window handle are skipped.
        if (hwnd == IntPtr.Zero) return;
        GetWindowThreadProcessId(hwnd, out var pid);
        // A pid of 0 means no owning process was found, so nothing is reported.
        if (pid != 0) _listener?.FocusChanged(pid);
    }
}
