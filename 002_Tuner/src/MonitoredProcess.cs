using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Tuner
{
    /// <summary>
    /// A running process as the plan and the System page see it: its id, name, start time,
    /// processor group and affinity mask within that group.
    /// </summary>
    public class MonitoredProcess : INotifyPropertyChanged
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessGroupAffinity(IntPtr hProcess, ref ushort groupCount, [Out] ushort[] groupArray);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessAffinityMask(IntPtr hProcess, out UIntPtr processMask, out UIntPtr systemMask);

        private ulong _affinity;

        public int Pid { get; }
        public string Name { get; }
        public DateTime CreatedAt { get; }
        public long StartTimeStamp => CreatedAt.Ticks;
        /// <summary>
        /// The processor group of the process's first thread; 0 when it can't be read.
        /// </summary>
        public int Group { get; }
        /// <summary>
        /// The processors of the process's group; 0 when it can't be read.
        /// </summary>
        public ulong GroupAffinity { get; }
        public bool InAppList { get; }
        public ulong Affinity
        {
            get => _affinity;
            private set { if (_affinity != value) { _affinity = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Affinity))); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public MonitoredProcess(Process process, bool inAppList)
        {
            Pid = process.Id;
            Name = process.ProcessName;
            InAppList = inAppList;
            // Processes of other users or the system deny these reads; they keep the defaults.
            try { CreatedAt = process.StartTime; } catch (Exception) { }
            try
            {
                ushort count = 1;
                var groups = new ushort[1];
                if (GetProcessGroupAffinity(process.Handle, ref count, groups)) Group = groups[0];
                if (GetProcessAffinityMask(process.Handle, out _, out var system)) GroupAffinity = (ulong)system;
            }
            catch (Exception) { }
            ReadAffinity(process);
        }

        public DateTime GetStartTime()
        {
            return CreatedAt;
        }

        /// <summary>
        /// Reads the process's current affinity mask again; 0 when it can't be read.
        /// </summary>
        public void ReadAffinity(Process process)
        {
            try { Affinity = (ulong)(long)process.ProcessorAffinity; } catch (Exception) { Affinity = 0; }
        }
    }
}
