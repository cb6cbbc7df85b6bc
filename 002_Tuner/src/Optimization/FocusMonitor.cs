/*
 * Resolves foreground-change callbacks from a WinEventHook into Process objects for a listener.
 * Start installs the hook at most once and Stop removes it, both under one lock; the hook then
 * calls FocusChanged with the new process id.
 */
using TunerHelper;

namespace Tuner.Optimization;

internal class FocusMonitor : IWinEventHookListener
{
    private readonly WinEventHook _hook = new();

    private readonly object _stateLock = new();
    private bool _started;
    public IFocusListener Listener { get; set; }

    public void Start()
    {
        lock (_stateLock)
        {
            if (!_started)
            {
                _started = true;
                _hook.Install(this);
            }
        }
    }

    public void Stop()
    {
        lock (_stateLock)
        {
            _started = false;
            _hook.Uninstall();
        }
    }

    public void FocusChanged(uint newPid)
    {
        if (Listener != null)
        {
            try
            {
                var process = System.Diagnostics.Process.GetProcessById((int)newPid);
                if (process != null)
                {
                    Listener.ActiveProcessChanged(process);
                }
            }
            catch
            {
                // If the lookup fails, for example because the process has already exited, the
                // listener is told the active process is null.
                Listener.ActiveProcessChanged(null);
            }
        }
    }
}
