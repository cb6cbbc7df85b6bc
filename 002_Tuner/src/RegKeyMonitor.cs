using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Tuner
{
    /// <summary>
    /// What RegKeyMonitor watches for (REG_NOTIFY_CHANGE_* flags).
    /// </summary>
    [Flags]
    public enum RegChangeNotifyFilter
    {
        /// <summary>A subkey is added or deleted.</summary>
        Key = 1,
        /// <summary>A value is added, deleted or changed.</summary>
        Value = 4
    }

    /// <summary>
    /// Watches a registry key and its subkeys with RegNotifyChangeKeyValue on its own thread and
    /// raises RegChanged on each change, through the synchronization context Start was called on.
    /// A key that does not exist when Start is called is not watched.
    /// </summary>
    public class RegKeyMonitor : IDisposable
    {
        [DllImport("advapi32.dll")]
        private static extern int RegNotifyChangeKeyValue(SafeRegistryHandle hKey, [MarshalAs(UnmanagedType.Bool)] bool bWatchSubtree,
            RegChangeNotifyFilter dwNotifyFilter, SafeWaitHandle hEvent, [MarshalAs(UnmanagedType.Bool)] bool fAsynchronous);

        private readonly RegistryHive _hive;
        private readonly string _subKey;
        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
        private SynchronizationContext _context;
        private Thread _thread;

        public event EventHandler RegChanged;

        public RegChangeNotifyFilter RegChangeNotifyFilter { get; set; } = RegChangeNotifyFilter.Key | RegChangeNotifyFilter.Value;

        public RegKeyMonitor(RegistryHive hive, string subKey)
        {
            _hive = hive;
            _subKey = subKey;
        }

        public void Start()
        {
            if (_thread != null) return;
            _context = SynchronizationContext.Current;
            _stopEvent.Reset();
            _thread = new Thread(MonitorThread) { IsBackground = true, Name = "RegKeyMonitor" };
            _thread.Start();
        }

        public void Stop()
        {
            if (_thread == null) return;
            _stopEvent.Set();
            _thread.Join();
            _thread = null;
        }

        public void Dispose()
        {
            Stop();
        }

        private void MonitorThread()
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(_hive, RegistryView.Default))
                using (RegistryKey key = baseKey.OpenSubKey(_subKey))
                using (AutoResetEvent changed = new AutoResetEvent(false))
                {
                    if (key == null) return;
                    WaitHandle[] handles = new WaitHandle[] { changed, _stopEvent };
                    // The notification is one-shot, so it is registered again after each change.
                    while (RegNotifyChangeKeyValue(key.Handle, true, RegChangeNotifyFilter, changed.SafeWaitHandle, true) == 0
                        && WaitHandle.WaitAny(handles) == 0)
                    {
                        if (_context != null)
                            _context.Post(_ => RegChanged?.Invoke(this, EventArgs.Empty), null);
                        else
                            RegChanged?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
            catch (Exception)
            { }
        }
    }
}
