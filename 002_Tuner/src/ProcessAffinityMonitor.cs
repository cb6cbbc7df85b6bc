using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Threading;
using Tuner.Optimization;

namespace Tuner
{
    /// <summary>
    /// Keeps Processes, the System page's list of running processes, current while started: each
    /// tick on the UI thread adds new processes, drops ended ones and rereads the others' affinity.
    /// </summary>
    public class ProcessAffinityMonitor
    {
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };

        public ObservableCollection<MonitoredProcess> Processes { get; } = new ObservableCollection<MonitoredProcess>();

        public ProcessAffinityMonitor()
        {
            _timer.Tick += (sender, e) => Refresh();
        }

        public void Start()
        {
            if (!_timer.IsEnabled)
            {
                Refresh();
                _timer.Start();
            }
        }

        public void Stop()
        {
            _timer.Stop();
        }

        private void Refresh()
        {
            var running = Process.GetProcesses().ToDictionary(p => p.Id);
            for (int i = Processes.Count - 1; i >= 0; --i)
            {
                if (running.Remove(Processes[i].Pid, out var process))
                    Processes[i].ReadAffinity(process);
                else
                    Processes.RemoveAt(i);
            }

            var apps = Optimizer.AppsByProcessName();
            foreach (var process in running.Values)
            {
                Processes.Add(new MonitoredProcess(process, apps.ContainsKey(process.ProcessName)));
            }
        }
    }
}
