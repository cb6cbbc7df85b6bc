using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Tuner.Settings;

namespace Tuner
{
    /// <summary>
    /// Samples the running processes of each application in the profile list and keeps their
    /// running sums in one AppMonitoringData per application name. The sources: processor time and
    /// working set from the process itself; its I/O bytes (GetProcessIoCounters) as its share of
    /// the disks' traffic, weighted by their busy time; its TCP and UDP bytes from the kernel's
    /// network events (ETW) against the link speed of the adapters that are up; GPU from
    /// GPUSpecificUsage. A reading whose source fails counts as 0.
    /// </summary>
    class AppUsage : IDisposable
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct IO_COUNTERS
        {
            public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount;
            public ulong ReadTransferCount, WriteTransferCount, OtherTransferCount;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessIoCounters(IntPtr hProcess, out IO_COUNTERS counters);

        private readonly ConcurrentDictionary<string, AppMonitoringData> apps = new ConcurrentDictionary<string, AppMonitoringData>();
        /// <summary>
        /// Per process: processor time, I/O bytes and when they were read, the base of its next
        /// sample. A process seen for the first time is measured from its start.
        /// </summary>
        private readonly ConcurrentDictionary<int, (TimeSpan Cpu, ulong Io, DateTime At)> last = new ConcurrentDictionary<int, (TimeSpan, ulong, DateTime)>();
        /// <summary>
        /// Network bytes per process id since its last sample, added by the ETW session.
        /// </summary>
        private readonly ConcurrentDictionary<int, long> netBytes = new ConcurrentDictionary<int, long>();
        private readonly GPUSpecificUsage gpu = new GPUSpecificUsage();
        private TraceEventSession netSession;
        private PerformanceCounter diskBytes;
        private PerformanceCounter diskTime;
        private double diskBytesRate;
        private double diskBusy;

        public AppUsage()
        {
            try
            {
                diskBytes = new PerformanceCounter("PhysicalDisk", "Disk Bytes/sec", "_Total", true);
                diskTime = new PerformanceCounter("PhysicalDisk", "% Disk Time", "_Total", true);
            }
            catch (Exception) { }
            try
            {
                // A kernel session needs administrator rights; without them network stays 0.
                netSession = new TraceEventSession("TunerAppNetwork");
                netSession.EnableKernelProvider(KernelTraceEventParser.Keywords.NetworkTCPIP);
                var kernel = netSession.Source.Kernel;
                kernel.TcpIpSend += d => AddNetBytes(d.ProcessID, d.size);
                kernel.TcpIpRecv += d => AddNetBytes(d.ProcessID, d.size);
                kernel.TcpIpSendIPV6 += d => AddNetBytes(d.ProcessID, d.size);
                kernel.TcpIpRecvIPV6 += d => AddNetBytes(d.ProcessID, d.size);
                kernel.UdpIpSend += d => AddNetBytes(d.ProcessID, d.size);
                kernel.UdpIpRecv += d => AddNetBytes(d.ProcessID, d.size);
                kernel.UdpIpSendIPV6 += d => AddNetBytes(d.ProcessID, d.size);
                kernel.UdpIpRecvIPV6 += d => AddNetBytes(d.ProcessID, d.size);
                Task.Run(() => netSession.Source.Process());
            }
            catch (Exception)
            {
                // Not started, so there is nothing to stop; its finalizer would try and throw.
                if (netSession != null)
                    GC.SuppressFinalize(netSession);
                netSession = null;
            }
        }

        private void AddNetBytes(int pid, int size)
        {
            netBytes.AddOrUpdate(pid, size, (_, sum) => sum + size);
        }

        private int sampling;

        /// <summary>
        /// One sample of every application of the profile list that has a running process.
        /// Bases and network bytes of processes not seen in this round are dropped.
        /// </summary>
        public async Task updateAppResourceUtilizationAsync()
        {
            // The timer doesn't wait for a round, and GPU sampling can outlast its period: a round
            // that finds the last one still running is skipped.
            if (Interlocked.Exchange(ref sampling, 1) == 1)
                return;
            try
            {
                ReadDiskCounters();
                var seen = new HashSet<int>();
                foreach (IAppDetails app in LocalProfiles.Instance.AppListSnapshot())
                {
                    if (string.IsNullOrEmpty(app.ExeFilename))
                        continue;
                    Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(app.ExeFilename));
                    seen.UnionWith(processes.Select(p => p.Id));
                    if (processes.Length > 0)
                        await SampleAppAsync(app.Name, processes);
                }
                foreach (int pid in last.Keys.Union(netBytes.Keys).Where(pid => !seen.Contains(pid)).ToList())
                {
                    last.TryRemove(pid, out _);
                    netBytes.TryRemove(pid, out _);
                }
            }
            finally
            {
                sampling = 0;
            }
        }

        /// <summary>
        /// Reads the disks' throughput and busy time once a round; each app's storage share is
        /// taken against them.
        /// </summary>
        internal void ReadDiskCounters()
        {
            try
            {
                diskBytesRate = diskBytes?.NextValue() ?? 0;
                diskBusy = Math.Min(100, diskTime?.NextValue() ?? 0);
            }
            catch (Exception)
            {
                diskBytesRate = diskBusy = 0;
            }
        }

        /// <summary>
        /// Adds one sample of the application's processes, summed over them, to its sums.
        /// </summary>
        internal async Task SampleAppAsync(string appName, Process[] processes)
        {
            double cpu = 0, mem = 0, ioRate = 0, netRate = 0;
            double totalGpu = 0;
            var gpuSpecific = new List<(string Name, double Usage)>();
            long physical = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            foreach (Process process in processes)
            {
                try
                {
                    process.Refresh();
                    DateTime now = DateTime.Now;
                    TimeSpan cpuTime = process.TotalProcessorTime;
                    ulong io = GetIoBytes(process);
                    (TimeSpan Cpu, ulong Io, DateTime At) prev = last.TryGetValue(process.Id, out var p) ? p : (TimeSpan.Zero, 0UL, process.StartTime);
                    last[process.Id] = (cpuTime, io, now);
                    double seconds = Math.Max(0.001, (now - prev.At).TotalSeconds);

                    cpu += 100 * (cpuTime - prev.Cpu).TotalSeconds / seconds / Environment.ProcessorCount;
                    mem += 100.0 * process.WorkingSet64 / physical;
                    ioRate += Math.Max(0, (double)io - prev.Io) / seconds;
                    netBytes.TryRemove(process.Id, out long bytes);
                    netRate += bytes / seconds;
                }
                catch (Exception) { continue; }

                var gpuUsage = await gpu.GetAppLevelGpuUsageAsync(process);
                totalGpu += (double)gpuUsage["TotalGpuUsage"];
                gpuSpecific.AddRange((List<(string, double)>)gpuUsage["GpuSpecificUsage"]);
            }

            double stor = diskBytesRate > 0 ? ioRate / diskBytesRate * diskBusy : 0;
            double linkBits = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Sum(n => Math.Max(0, n.Speed));
            double net = linkBits > 0 ? 800 * netRate / linkBits : 0;
            var gpuUsageSum = new Dictionary<string, object>
            {
                { "TotalGpuUsage", totalGpu },
                { "GpuSpecificUsage", gpuSpecific.GroupBy(g => g.Name).Select(g => (g.Key, g.Sum(x => x.Usage))).ToList() }
            };
            // Each app's data is locked while sampled, averaged or reset: the commit timer reads it
            // while the sampling timer writes it.
            AppMonitoringData appData = apps.GetOrAdd(appName, _ => new AppMonitoringData());
            lock (appData) appData.UpdateMetrics(cpu, mem, stor, net, gpuUsageSum);
        }

        /// <summary>
        /// Bytes read and written by the process so far; 0 where Windows can't tell.
        /// </summary>
        private static ulong GetIoBytes(Process process)
        {
            try
            {
                return GetProcessIoCounters(process.Handle, out IO_COUNTERS c) ? c.ReadTransferCount + c.WriteTransferCount : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Per application with samples since the last reset: its averages, keyed as
        /// PerfMonitor.CommitAppUsage reads them.
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> CalculateHourlyAverage()
        {
            var averages = new Dictionary<string, Dictionary<string, object>>();
            foreach (var pair in apps)
            {
                AppMonitoringData data = pair.Value;
                lock (data)
                {
                    int count = data.SamplingCount;
                    if (count == 0)
                        continue;
                    data.CPUAvg = data.TotalCpuUsage / count;
                    data.MemAvg = data.TotalMemUsage / count;
                    data.StorAvg = data.TotalStorUsage / count;
                    data.NetAvg = data.TotalNetPercentageUsage / count;
                    data.GPUAvg = new Dictionary<string, object>
                    {
                        { "TotalGpuUsage", (double)data.TotalGpuUsage["TotalGpuUsage"] / count },
                        { "GpuSpecificUsage", ((List<(string Name, double Usage)>)data.TotalGpuUsage["GpuSpecificUsage"]).Select(g => (g.Name, g.Usage / count)).ToList() }
                    };
                    averages[pair.Key] = new Dictionary<string, object>
                    {
                        { "AverageCpuUsage", data.CPUAvg },
                        { "AverageMemUsage", data.MemAvg },
                        { "AverageStorUsage", data.StorAvg },
                        { "AverageNetUsage", data.NetAvg },
                        { "AverageGpuUsage", data.GPUAvg }
                    };
                }
            }
            return averages;
        }

        public void ResetStats()
        {
            foreach (AppMonitoringData data in apps.Values)
                lock (data) data.Reset();
        }

        public void Dispose()
        {
            netSession?.Dispose();
            diskBytes?.Dispose();
            diskTime?.Dispose();
            gpu.Dispose();
        }
    }
}
