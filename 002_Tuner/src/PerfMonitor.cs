/*
 * Samples system resource usage on timers and keeps running averages of it for display, alerts and
 * stored measurements. The private constructor runs once through Default. It sizes every
 * RunningAverage from the user settings, chooses which GPU LUIDs to track, and starts four timers:
 * Monitor for sampling, CommitSystemUsage for pushing system averages to the main window, and two
 * for per-app sampling and periodic app commits. Monitor runs under monObj. It builds the device
 * lists and counters on its first tick, rebuilds counters when setting-change handlers raise the
 * _update flags, and clears all averages after a resume from sleep. Most resources follow one
 * pattern: add a sample, and once the average is full and above its threshold, raise a high or
 * medium alert and clear it.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Management;
using System.ComponentModel;
using Tuner.Events;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Tuner.Models;
using Tuner.Properties;

namespace Tuner {
    /// <summary>
    /// Raises PropertyChanged when the device lists or the selected network, storage or GPU device
    /// are replaced by another reference. Dispose stops the timers and releases the counters it
    /// created.
    /// </summary>
    class PerfMonitor : INotifyPropertyChanged, IDisposable {
        // In namespace Tuner a bare Settings is the namespace Tuner.Settings; this names the user settings.
        private static class Settings { public static Properties.Settings Default => Properties.Settings.Default; }
        /// <summary>
        /// Lock object for the body of Monitor and for writes of _clearAll from PowerModeChanged,
        /// so a resume cannot interleave with a half-finished sampling pass.
        /// </summary>
        private object monObj = new object();
        /// <summary>
        /// Set true only at the end of a successful initialize(). A tick whose initialize throws
        /// leaves it false, so the next tick tries again.
        /// </summary>
        private bool initialized = false;
        /// <summary>
        /// Keeps the timers running through UpdateMonitoringStatus even when neither the status
        /// display nor alerts are enabled. The constructor does not read it.
        /// </summary>
        public bool KeepRunning { get; set; } = false;
        /// <summary>
        /// These three flags start true, so the first Monitor tick builds the network, storage and
        /// GPU counters. PerformanceMonitorChanges sets them again when the chosen device setting
        /// changes.
        /// </summary>
        private bool _updateNetCounters = true;
        private bool _updateStorCounters = true;
        private bool _updateGPUCounters = true;
        /// <summary>
        /// Manual-reset event, so once set it stays signalled and every later IsInitialized call
        /// returns at once.
        /// </summary>
        readonly ManualResetEvent initializationWait = new ManualResetEvent(false);

        public CPUMonitor CPUMonitor { get; set; }
        public StorMonitor StorMonitor { get; set; }

        private System.Threading.Timer timer;
        private System.Threading.Timer updateTimer;
        private System.Threading.Timer commitTimer;

        /// <summary>
        /// One "% Processor Time" counter per logical processor, indexed like CoreAvg. An entry
        /// stays null when its counter could not be created, and Monitor skips null entries.
        /// </summary>
        private PerformanceCounter[] cpu_cores;
        /// <summary>
        /// net holds bytes per second and net_bw holds the adapter bandwidth. Monitor samples the
        /// network only while both are non-null.
        /// </summary>
        private PerformanceCounter net;
        private PerformanceCounter net_bw;
        private PerformanceCounter stor;
        private Dictionary<string, PerformanceCounter> gpuUsageCounters;
        private TunerHelper.GraphicsUsage gpu;

        // In-Memory Average Storage
        public RunningAverage CPUAvg { get; }
        /// <summary>
        /// One average per logical processor, sized by SingleCoreUsageSpan rather than
        /// CPUUsageSpan.
        /// </summary>
        public RunningAverage[] CoreAvg { get; }
        /// <summary>
        /// Keyed by the "name (CPU n)" strings from GetPhysicalCpuUsage. The keys are fixed at
        /// construction.
        /// </summary>
        public Dictionary<string, RunningAverage> AvailableCPUs { get; }
        public RunningAverage MemAvg { get; }
        public RunningAverage NetAvg { get; }
        public RunningAverage StorAvg { get; }
        /// <summary>
        /// Keyed by the drive names from StorMonitor.GetDriveNames. Monitor adds to it by the keys
        /// of GetUsagePerDrive, so those keys must match.
        /// </summary>
        public Dictionary<string, RunningAverage> AvailableStors { get; }
        public RunningAverage GPUAvg { get; }
        /// <summary>
        /// Holds two entries of different types: "TotalGpuUsage" is a RunningAverage and
        /// "GpuSpecificUsage" is a Dictionary from LUID to RunningAverage. Every reader casts by
        /// key, and CreateUsageMeasurements depends on this shape for the system path.
        /// </summary>
        public Dictionary<string, object> GPUUsageAvg { get; }
        /// <summary>
        /// Has the same LUID keys as the GpuSpecificUsage dictionary. Both are filled together in
        /// the constructor and in UpdateGPUAdapterList.
        /// </summary>
        public Dictionary<string, RunningAverage> AvailableGPUs { get; set; }


        /// <summary>
        /// Reads the whole-machine utility percentage from the first WMI row returned. It returns 0
        /// only when the query yields no rows. Exceptions reach the caller, which in Monitor is the
        /// lock's catch.
        /// </summary>
        private float GetCpuUsageWmi()
        {
            ObjectQuery query = new ObjectQuery("SELECT PercentProcessorUtility FROM Win32_PerfFormattedData_Counters_ProcessorInformation WHERE Name='_Total'");
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    return Convert.ToSingle(mo["PercentProcessorUtility"]);
                }
            }
            return 0; // Default value if WMI fails
        }

        /// <summary>
        /// Builds a per-socket usage map in two WMI passes. The first pass records each
        /// Win32_Processor name under its enumeration position as a string key ("0", "1", ...). The
        /// second pass reads every "N,_Total" ProcessorInformation instance and uses N to look up a
        /// name. For example, instance "0,_Total" at 12.5 with processor 0 named X yields the key
        /// "X (CPU 1)" with value 12.5. The constructor and every Monitor tick call this, so the
        /// key format must stay stable.
        /// </summary>
        public Dictionary<string, float> GetPhysicalCpuUsage()
        {
            Dictionary<string, string> processorNames = new Dictionary<string, string>();

            // Fetch physical core names
            ObjectQuery processorQuery = new ObjectQuery("SELECT ProcessorId, Name FROM Win32_Processor");

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(processorQuery))
            {
                int coreCount = 0;
                foreach (ManagementObject mo in searcher.Get())
                {
                    string processorName = mo["Name"].ToString();
                    processorNames[coreCount.ToString()] = processorName;
                    coreCount++;
                }
            }

            // Fetch CPU usage per core
            Dictionary<string, float> cpuUsage = new Dictionary<string, float>();

            ObjectQuery usageQuery = new ObjectQuery("SELECT Name, PercentProcessorUtility FROM Win32_PerfFormattedData_Counters_ProcessorInformation WHERE Name LIKE '%,_Total'");

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(usageQuery))
            {
                // Starts at 1, so the label counts the rows returned rather than repeating the
                // instance index.
                int coreIndex = 1;
                foreach (ManagementObject mo in searcher.Get())
                {
                    string instanceName = mo["Name"].ToString();
                    float usage = Convert.ToSingle(mo["PercentProcessorUtility"]);

                    // Extract index from the instance name ("0,_Total" format)
                    string index = instanceName.Split(',')[0];

                    // Assign physical core name if available
                    string coreName = processorNames.ContainsKey(index) ? processorNames[index] : "Processor " + index;

                    cpuUsage[$"{coreName} (CPU {coreIndex})"] = usage;
                    coreIndex++;
                }
            }

            return cpuUsage;
        }

        /// <summary>
        /// The setters raise PropertyChanged only when a different collection reference is
        /// assigned. Changing items inside the same collection goes through ObservableCollection's
        /// own notifications instead.
        /// </summary>
        public ObservableCollection<NetAdapterInfo> NetList
        {
            get => _netlist;
            set
            {
                if (value != _netlist)
                {
                    _netlist = value;
                    OnPropertyChanged("NetList");
                }
            }
        }
        private ObservableCollection<NetAdapterInfo> _netlist;

        public ObservableCollection<StorDeviceInfo> StorList
        {
            get => _storlist;
            set
            {
                if (value != _storlist)
                {
                    _storlist = value;
                    OnPropertyChanged("StorList");
                }
            }
        }
        private ObservableCollection<StorDeviceInfo> _storlist;


        public ObservableCollection<GPUAdapterInfo> GPUList
        {
            get => _gpulist;
            set
            {
                if (value != _gpulist)
                {
                    _gpulist = value;
                    OnPropertyChanged("GPUList");
                }
            }
        }
        private ObservableCollection<GPUAdapterInfo> _gpulist;
        /// <summary>
        /// Splits a PhysicalDisk instance name into its leading disk index and the rest. For "1 E:
        /// F:", group 1 is "1" and group 2 is "E: F:".
        /// </summary>
        private readonly Regex StorRegex = new Regex(@"(\d+)\s+(.*)");
        /// <summary>
        /// Receives the five current averages at the end of every successful Monitor pass under the
        /// lock.
        /// </summary>
        public SystemMonitoringData systemMeasurement { get; set; } = new SystemMonitoringData();
        /// <summary>
        /// Queried after the lock in Monitor for total and per-LUID GPU usage.
        /// </summary>
        public GPUSpecificUsage systemLevelGPU;
        /// <summary>
        /// Maps each GPU LUID to an adapter name. The constructor removes the LUIDs it skips, and
        /// UpdateGPUAdapterList adds averages only for LUIDs still in this map.
        /// </summary>
        public Dictionary<string, string> GpuLuid2NameMap { get; set; }

        /// <summary>
        /// Set by PowerModeChanged on resume and cleared once Monitor has reset every average.
        /// While true, no alert is raised.
        /// </summary>
        private bool _clearAll;
        private GPUAdapterInfo _gpuInfo;
        private NetAdapterInfo _netInfo;
        private StorDeviceInfo _storInfo;
        public GPUAdapterInfo GPUInfo
        {
            get => _gpuInfo;
            set
            {
                if (value != _gpuInfo)
                {
                    _gpuInfo = value;
                    OnPropertyChanged("GPUInfo");
                }
            }
        }
        public NetAdapterInfo NETInfo {
            get => _netInfo;
            set
            {
                if (value != _netInfo)
                {
                    _netInfo = value;
                    OnPropertyChanged("NETInfo");
                }
            }
        }
        public StorDeviceInfo StorInfo { get => _storInfo;
            set
            {
                if (value != _storInfo)
                {
                    _storInfo = value;
                    OnPropertyChanged("StorInfo");
                }
            }
        }

        /// <summary>
        /// Samples per-application usage on appSamplingTimer. ProcessHourlyAppStats reads its
        /// averages and resets it on appDBWriteTimer.
        /// </summary>
        public AppUsage appUsage;
        private Timer appSamplingTimer;
        private Timer appDBWriteTimer;

        /// <summary>
        /// The order matters. The averages and dictionaries must exist before the event handlers
        /// and timers start, because the timers fire immediately with due time zero and their
        /// callbacks read these fields.
        /// </summary>
        private PerfMonitor()
        {
            // Initialize dictionaries
            AvailableCPUs = new Dictionary<string, RunningAverage>();
            AvailableGPUs = new Dictionary<string, RunningAverage>();
            AvailableStors = new Dictionary<string, RunningAverage>();

            // Each window size below is a span setting times 1000 divided by PerfUpdFreq, the tick
            // period in milliseconds used for updateTimer. Integer division applies, so a span of
            // 30 with a period of 1000 gives 30, and a period of 1500 gives 20.
            CPUMonitor = new CPUMonitor();
            StorMonitor = new StorMonitor();
            // Initialize avg values for data of each available hardware device
            Dictionary<string, float> cpuUsage = GetPhysicalCpuUsage();
            // Only the keys are kept; the usage values of this first call are not added to any
            // average.
            List<string> processorNames = cpuUsage.Select(kvp => kvp.Key).ToList();
            foreach (string processorName in processorNames)
            {
                AvailableCPUs[processorName] = new RunningAverage(Settings.Default.CPUUsageSpan * 1000 / Settings.Default.PerfUpdFreq);
            }
            List<string> driveNames = StorMonitor.GetDriveNames();
            foreach (string driveName in driveNames)
            {
                AvailableStors[driveName] = new RunningAverage(Settings.Default.StorUsageSpan * 1000 / Settings.Default.PerfUpdFreq);
            }
            // Create RunningAverage instance for each core we have
            int coreCount = Environment.ProcessorCount;
            CPUAvg = new RunningAverage(Settings.Default.CPUUsageSpan * 1000 / Settings.Default.PerfUpdFreq);
            CoreAvg = new RunningAverage[coreCount];
            for (int c = 0; c < coreCount; c++)
                CoreAvg[c] = new RunningAverage(Settings.Default.SingleCoreUsageSpan * 1000 / Settings.Default.PerfUpdFreq);
            MemAvg = new RunningAverage(Settings.Default.RAMUsageSpan * 1000 / Settings.Default.PerfUpdFreq);
            NetAvg = new RunningAverage(Settings.Default.NetworkUsageSpan * 1000 / Settings.Default.PerfUpdFreq);
            StorAvg = new RunningAverage(Settings.Default.StorUsageSpan * 1000 / Settings.Default.PerfUpdFreq);

            // Initialize GPU average and specific gpu usage averages
            GPUAvg = new RunningAverage(Settings.Default.GPUUsageSpan * 1000 / Settings.Default.PerfUpdFreq);
            GPUUsageAvg = new Dictionary<string, object>{
                { "TotalGpuUsage", new RunningAverage(Settings.Default.GPUUsageSpan * 1000 / Settings.Default.PerfUpdFreq) },
                { "GpuSpecificUsage", new Dictionary<string, RunningAverage>() }
            };
            GPUSpecificUsage gpuLookup = new GPUSpecificUsage();
            // Both the GPUUsageAvg entry and AvailableGPUs get averages only for LUIDs that
            // survive the filtering below.
            GpuLuid2NameMap = gpuLookup.GetGpuLuidToNameMap();
            
            // Initialize specific gpu averages dictionary with non duplicate keys
            List<string> gpuLuids = GpuLuid2NameMap.Keys.ToList();

            // We are only interested in gpu luids that give non-zero shared gpu usage, get those luids
            HashSet<string> responsiveLuids = new HashSet<string>(GetReliableLuidsFromPowerShell(), StringComparer.OrdinalIgnoreCase);

            // Get gpu luids with same gpu name deepest components (indicating the same gpu with multiple luids), but has at least one that has zero shared gpu util as reported by get-counters
            var duplicatesWithAtLeastOneUnresponsive = GpuLuid2NameMap
                .GroupBy(kvp => kvp.Value, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1);

            HashSet<string> luidsToSkip = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // A LUID is skipped only when another LUID with the same name is responsive. For
            // example, if name A has LUIDs x and y and only x appears in the counter output, y is
            // skipped. If neither appears, both are kept.
            foreach (var group in duplicatesWithAtLeastOneUnresponsive)
            {
                bool atLeastOneHasOutput = group.Any(kvp => responsiveLuids.Contains(kvp.Key));
                if (atLeastOneHasOutput)
                {
                    // Skip duplicate ones that do not have any output
                    luidsToSkip.UnionWith(group.Where(kvp => !responsiveLuids.Contains(kvp.Key)).Select(kvp => kvp.Key));
                }
            }

            // Filter out GPU luids to skip, and drop them from the map so that UpdateGPUAdapterList
            // does not add them back
            gpuLuids = gpuLuids.Where(luid => !luidsToSkip.Contains(luid)).ToList();
            // Removing them from GpuLuid2NameMap also stops UpdateGPUAdapterList from creating
            // averages for them later.
            foreach (string luid in luidsToSkip) GpuLuid2NameMap.Remove(luid);

            // Initialize GPU specific usage averages in dictionary
            foreach (string luid in gpuLuids)
            {
                ((Dictionary<string,RunningAverage>)GPUUsageAvg["GpuSpecificUsage"])[luid] = new RunningAverage(Settings.Default.GPUUsageSpan * 1000 / Settings.Default.PerfUpdFreq);
                AvailableGPUs[luid] = new RunningAverage(Settings.Default.GPUUsageSpan * 1000 / Settings.Default.PerfUpdFreq);
            }
            // A separate instance from gpuLookup, kept for Monitor's per-tick GPU queries.
            systemLevelGPU = new GPUSpecificUsage();
  
            // Register for power events for resume from sleep
            Microsoft.Win32.SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(PowerModeChanged);
            Settings.Default.PropertyChanged += new PropertyChangedEventHandler(PerformanceMonitorChanges);

            // For App Usage
            appUsage = new AppUsage();

            // Due time zero makes app sampling begin as soon as construction reaches this line.
            // The period is PerfAppUpdFreq in milliseconds.
            appSamplingTimer = new Timer(_ =>
            {
                UpdateAppMetrics();
            }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(Convert.ToDouble(Settings.Default.PerfAppUpdFreq)));

            // 🔹 Start the Data Processing & Storing Timer
            appDBWriteTimer = new Timer(_ =>
            {
                ProcessHourlyAppStats();
            }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(Convert.ToDouble(Settings.Default.PerfAppCommitFreq)));

            // A period of -1 is Timeout.Infinite, but with due time 0, Monitor still runs once.
            // That single run performs initialize and releases IsInitialized callers even when
            // monitoring is off.
            updateTimer = new Timer(Monitor, null, 0, ((Settings.Default.ShowMonitorStatus || Settings.Default.EnableAlerts) ? Settings.Default.PerfUpdFreq : -1));
            int commitFreq = (Settings.Default.ShowMonitorStatus || Settings.Default.EnableAlerts) ? Settings.Default.PerfCommitFreq : -1;
            // Here the due time is also -1 when monitoring is off, so CommitSystemUsage never runs
            // until UpdateMonitoringStatus restarts it.
            commitTimer = new Timer(CommitSystemUsage, null, commitFreq, commitFreq);
        }

        /// <summary>
        /// Lists the "GPU Adapter Memory" Shared Usage counter instances through a PowerShell
        /// Get-Counter call and returns the LUID part of each name. For the line
        /// "luid_0x00000000_0x0001A2B3_phys_0", the regex captures "0x0001A2B3". Lines that do not
        /// match are ignored. Any failure to start or read the process yields an empty set.
        /// </summary>
        private HashSet<string> GetReliableLuidsFromPowerShell()
        {
            HashSet<string> validLuids = new HashSet<string>();
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-Command \"Get-Counter -Counter '\\GPU Adapter Memory(*)\\Shared Usage' | Select-Object -ExpandProperty CounterSamples | Select-Object -ExpandProperty InstanceName\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };

                using (var proc = Process.Start(psi))
                {
                    // Reads all output before WaitForExit. This order avoids a wait on a child
                    // process blocked on a full output pipe.
                    string output = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit();

                    foreach (var line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var match = Regex.Match(line.Trim(), @"luid_0x\d+_(0x[\da-fA-F]+)_phys_\d+");
                        if (match.Success)
                        {
                            validLuids.Add(match.Groups[1].Value);
                        }
                    }
                }
            }
            catch { }

            return validLuids;
        }

        private void UpdateAppMetrics()
        {
            appUsage.updateAppResourceUtilizationAsync();
        }

        /// <summary>
        /// Runs on appDBWriteTimer. Each app's hourly averages become measurements. A failure for
        /// one app ends the loop, so later apps in that batch are not committed. ResetStats runs
        /// after the loop whether the batch was empty, committed or interrupted, so averages never
        /// carry into the next period.
        /// </summary>
        private void ProcessHourlyAppStats()
        {
            var calculatedAverages = appUsage.CalculateHourlyAverage();
            if (calculatedAverages.Count > 0)
            {
                try
                {
                    foreach (var app in calculatedAverages)
                    {
                        CommitAppUsage(app.Key, app.Value);
                    }
                }
                catch (Exception) { }

            }
            appUsage.ResetStats();
        }

        /// <summary>
        /// Handles user-setting changes. Device-selection changes only raise the flags that Monitor
        /// acts on during its next tick. A span change or a PerfUpdFreq change resizes the matching
        /// averages at once. Because PerfUpdFreq enters every window size, changing it resizes all
        /// of them and also restarts the timers through UpdateMonitoringStatus.
        /// </summary>
        private void PerformanceMonitorChanges(object s, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "MonNetAdapter")
                _updateNetCounters = true;

            if (e.PropertyName == "MonStorDevice")
                _updateStorCounters = true;

            if (e.PropertyName == "MonGPUAdapter")
                _updateGPUCounters = true;

            if (e.PropertyName == "CPUUsageSpan" || e.PropertyName == "PerfUpdFreq")
            {
                CPUAvg.Clear(Settings.Default.CPUUsageSpan * 1000 / Settings.Default.PerfUpdFreq);

                // Computed again from the same settings as CPUAvg, so all CPU averages share one
                // window size.
                int newSpan = Settings.Default.CPUUsageSpan * 1000 / Settings.Default.PerfUpdFreq;
                foreach (string cpuKey in AvailableCPUs.Keys)
                {
                    AvailableCPUs[cpuKey].Clear(newSpan);
                }
            }

            if (e.PropertyName == "SingleCoreUsageSpan" || e.PropertyName == "PerfUpdFreq")
            {
                // Per-core averages use SingleCoreUsageSpan, not CPUUsageSpan.
                for (int c = 0; c < CoreAvg.Length; c++)
                    CoreAvg[c].Clear(Settings.Default.SingleCoreUsageSpan * 1000 / Settings.Default.PerfUpdFreq);
            }

            if (e.PropertyName == "NetworkUsageSpan" || e.PropertyName == "PerfUpdFreq")
                NetAvg.Clear(Settings.Default.NetworkUsageSpan * 1000 / Settings.Default.PerfUpdFreq);

            if (e.PropertyName == "StorUsageSpan" || e.PropertyName == "PerfUpdFreq")
            {
                StorAvg.Clear(Settings.Default.StorUsageSpan * 1000 / Settings.Default.PerfUpdFreq);
                int newSpan = Settings.Default.StorUsageSpan * 1000 / Settings.Default.PerfUpdFreq;
                foreach (string storKey in AvailableStors.Keys)
                {
                    AvailableStors[storKey].Clear(newSpan);
                }
            }

            // GPUAvg, the total GPU average, the per-LUID averages and AvailableGPUs all share the
            // GPUUsageSpan window. UpdateGPUPerformanceCounters and the resume reset in Monitor
            // keep them in step in the same way.
            if (e.PropertyName == "GPUUsageSpan" || e.PropertyName == "PerfUpdFreq")
            {
                GPUAvg.Clear(Settings.Default.GPUUsageSpan * 1000 / Settings.Default.PerfUpdFreq);

                int newSpan = Settings.Default.GPUUsageSpan * 1000 / Settings.Default.PerfUpdFreq;
                ((RunningAverage)GPUUsageAvg["TotalGpuUsage"]).Clear(newSpan);

                var gpuSpecific = (Dictionary<string, RunningAverage>)GPUUsageAvg["GpuSpecificUsage"];
                foreach (var avg in gpuSpecific.Values)
                {
                    avg.Clear(newSpan);
                }
                foreach (string gpuKey in AvailableGPUs.Keys)
                {
                    AvailableGPUs[gpuKey].Clear(newSpan);
                }
            }
            if (e.PropertyName == "RAMUsageSpan" || e.PropertyName == "PerfUpdFreq")
                MemAvg.Clear(Settings.Default.RAMUsageSpan * 1000 / Settings.Default.PerfUpdFreq);

            if (e.PropertyName == "ShowMonitorStatus" || e.PropertyName == "EnableAlerts" || e.PropertyName == "PerfUpdFreq")
                UpdateMonitoringStatus();
        }

        /// <summary>
        /// Only marks the reset under the lock. The averages are cleared by the next Monitor tick,
        /// so the handler never touches them while a sampling pass is running.
        /// </summary>
        private void PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Resume)
            {
                // We resumed from sleep, system state changed like crazy during sleep. We need to reset counters . . .
                lock (monObj) {
                    _clearAll = true;
                }
            }
        }

        /// <summary>
        /// Runs on the first Monitor tick, inside the lock. gpu must be created before
        /// UpdateGPUAdapterList, which asks it for the display count. The wait handle is set only
        /// after every step has passed. On an exception, the lock's catch in Monitor sets it
        /// instead.
        /// </summary>
        private void initialize()
        {
            UpdateNetworkAdapterList();
            UpdateStorageDeviceList();
            gpu = new TunerHelper.GraphicsUsage();
            UpdateGPUAdapterList();

            int maxCore = Environment.ProcessorCount;
            cpu_cores = new PerformanceCounter[maxCore];

            for (int i = 0; i < cpu_cores.Length; i++)
            {
                try
                {
                    // Processor counter instances are named by logical processor number as
                    // strings, "0", "1" and so on.
                    cpu_cores[i] = new PerformanceCounter("Processor", "% Processor Time", Convert.ToString(i));
                } 
                catch(Exception) { } // Error here is because on Laptops with few number of cores (like 2) cpu counter may not work propelry especially on a server
            }
            initialized = true;
            initializationWait.Set();
        }

        /// <summary>
        /// Blocks with no timeout until the first Monitor tick has finished or failed initialize.
        /// </summary>
        public bool IsInitialized()
        {
            // Blocks until the first tick either finishes initialize or fails. The caller then
            // reads whether initialization succeeded.
            initializationWait.WaitOne();
            return initialized;
        }

        /// <summary>
        /// Resolves the adapter from the MonNetAdapter setting. It disposes both old counters, then
        /// creates the byte-rate and bandwidth counters separately, so if either one fails only
        /// that counter stays null. Monitor samples the network only when both exist. It then
        /// resets NetAvg and clears the update flag.
        /// </summary>
        private void UpdateNetPerformanceCounters()
        {
            NETInfo = GetNetworkAdapter(Settings.Default.MonNetAdapter);

            // When no adapter is found, the name becomes "" and no counters are created.
            string pcname = GetPerformanceCounterName(NETInfo?.Name.ToString());

            /* clear out any existing performance counter instances */
            if (net != null)
            {
                try
                {
                    net.Dispose();
                    net = null;
                }
                catch { /* no action, OK */ }
            }
            net_bw?.Dispose();
            net_bw = null;

            try
            {
                /* create a new one, if possible */
                if ((NETInfo != null) && (pcname != ""))
                {
                    net = new PerformanceCounter("Network Interface", "Bytes Total/sec", pcname);
                }
            }
            catch (Exception)
            {
                if (net != null)
                {
                    try
                    {
                        net.Dispose();
                        net = null;
                    } catch { /* no action, OK */ }
                }
            }

            /* create a new one, if possible */
            try
            {
                /* create a new one, if possible */
                if ((NETInfo != null) && (pcname != ""))
                {
                    net_bw = new PerformanceCounter("Network Interface", "Current Bandwidth", pcname);
                }
            }
            catch (Exception)
            {
                if (net_bw != null)
                {
                    net_bw.Dispose();
                    net_bw = null;
                }
            }

            NetAvg.Clear(Settings.Default.NetworkUsageSpan * 1000 / Settings.Default.PerfUpdFreq);
            _updateNetCounters = false;
        }

        /// <summary>
        /// Maps a WMI adapter description to a "Network Interface" instance name by swapping
        /// characters. For example, "Intel(R) Adapter #2" becomes "Intel[R] Adapter _2". A null
        /// name gives "".
        /// </summary>
        private string GetPerformanceCounterName(string adapterName)
        {
            if (adapterName is null) return "";
            return adapterName.Replace("(", "[")
                .Replace(")", "]")
                .Replace("#", "_");
        }

        /// <summary>
        /// Lists adapters from WMI and keeps only those whose mapped name is an existing "Network
        /// Interface" counter instance. Each entry carries the description, SettingID and
        /// IP-enabled flag. Replacing NetList raises PropertyChanged.
        /// </summary>
        private void UpdateNetworkAdapterList()
        {
            string[] instanceNames = new PerformanceCounterCategory("Network Interface").GetInstanceNames();
            ObservableCollection<NetAdapterInfo> nets = new ObservableCollection<NetAdapterInfo>();
            using (var searcher = new ManagementObjectSearcher("SELECT Description, SettingID, IPEnabled FROM Win32_NetworkAdapterConfiguration"))
            using (var managementObjectCollection = searcher.Get())
            {
                foreach (ManagementBaseObject managementObject in managementObjectCollection)
                {
                    string name = managementObject["Description"].ToString();
                    string pcname = GetPerformanceCounterName(name);
                    if ((pcname != "") && (!instanceNames.Contains(pcname)))
                        continue;

                    nets.Add(new NetAdapterInfo(name, managementObject["SettingID"].ToString(), (bool)managementObject["IPEnabled"]));
                }
            }

            NetList = nets;
        }
        /// <summary>
        /// Picks an adapter in a fixed order. It first tries an exact ConnId match with the given
        /// name. It then tries the first IP-enabled adapter whose name contains "Ethernet", then
        /// any IP-enabled adapter. It returns null when none match or when the list has not been
        /// built yet.
        /// </summary>
        public NetAdapterInfo GetNetworkAdapter(string adapterName)
        {
            if (NetList != null) {
                NetAdapterInfo result = NetList.FirstOrDefault(adapter => adapter.ConnId == adapterName);
                if (result != null)
                    return result;

                result = NetList.FirstOrDefault(adapter => adapter.HasIP && adapter.Name.Contains("Ethernet"));
                if (result != null)
                    return result;

                result = NetList.FirstOrDefault(adapter => adapter.HasIP);
                if (result != null)
                    return result;
            }
            return null;
        }
        /// <summary>
        /// Switches the storage counter to the device chosen in MonStorDevice, using its CounterId
        /// as the PhysicalDisk instance, then resets StorAvg. If the counter cannot be created, the
        /// failure is swallowed here.
        /// </summary>
        private void UpdateStorPerformanceCounters()
        {
            StorInfo = GetStorageDevice(Settings.Default.MonStorDevice);

            if (stor != null)
            {
                try
                {
                    stor.Dispose();
                }
                catch { /* no action, OK */ }
            }

            if (StorInfo != null)
            {
                try
                {
                    stor = new PerformanceCounter("PhysicalDisk", "% Disk Time", StorInfo.CounterId);
                }
                catch { /* no action, OK */ }
            }

            StorAvg.Clear(Settings.Default.StorUsageSpan * 1000 / Settings.Default.PerfUpdFreq);
            _updateStorCounters = false;
        }
        /// <summary>
        /// Builds the disk list from Win32_DiskDrive model and index. It then matches PhysicalDisk
        /// counter instances to disks by the leading index. For the instance "0 C: D:", disk 0 gets
        /// CounterId "0 C: D:" and Partitions "C: D:". Instances without a leading number, such as
        /// "_Total", do not match. A failure while reading counters leaves disks without a
        /// CounterId.
        /// </summary>
        private void UpdateStorageDeviceList()
        {
            ObservableCollection<StorDeviceInfo> stors = new ObservableCollection<StorDeviceInfo>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive"))
            {
                
                using (var managementObjectCollection = searcher.Get())
                {
                    foreach (ManagementObject obj in managementObjectCollection.Cast<ManagementObject>())
                    {
                        string name = obj["Model"].ToString();
                        stors.Add(new StorDeviceInfo(name, Convert.ToInt32(obj["Index"])));
                    }
                }
            }

            try
            {
                var physicalDiskCategory = new PerformanceCounterCategory("PhysicalDisk");
                var instanceNames = physicalDiskCategory.GetInstanceNames();

                foreach (var instance in instanceNames)
                {
                    if (!String.IsNullOrEmpty(instance))
                    {
                        var match = StorRegex.Match(instance);
                        if (match.Success)
                        {
                            int index = Convert.ToInt32(match.Groups[1].Value);
                            foreach (var s in stors)
                            {
                                if (s.Index == index)
                                {
                                    s.CounterId = match.Groups[0].Value;
                                    s.Partitions = match.Groups[2].Value;
                                    break;
                                }
                            }
                        }
                    }
                }
            } catch { }

            StorList = stors;
        }
        /// <summary>
        /// Returns the device whose Name equals the setting. Otherwise it returns the disk with
        /// Index 0, and null if there is neither.
        /// </summary>
        public StorDeviceInfo GetStorageDevice(string deviceName)
        {
            if (StorList != null)
            {
                foreach (StorDeviceInfo info in StorList)
                    if (deviceName == info.Name)
                        return info;

                foreach (StorDeviceInfo info in StorList)
                    if (info.Index == 0)
                        return info;
            }

            return null;
        }

        /// <summary>
        /// Reselects the GPU from MonGPUAdapter and resets every GPU average to the current
        /// GPUUsageSpan window. This runs whenever the adapter choice changes and on the first
        /// tick.
        /// </summary>
        private void UpdateGPUPerformanceCounters()
        {
            GPUInfo = GetGPUAdapter(Settings.Default.MonGPUAdapter);
            GPUAvg.Clear(Settings.Default.GPUUsageSpan * 1000 / Settings.Default.PerfUpdFreq);

            int newSpan = Settings.Default.GPUUsageSpan * 1000 / Settings.Default.PerfUpdFreq;
            ((RunningAverage)GPUUsageAvg["TotalGpuUsage"]).Clear(newSpan);

            var gpuSpecific = (Dictionary<string, RunningAverage>)GPUUsageAvg["GpuSpecificUsage"];
            foreach (var avg in gpuSpecific.Values)
            {
                avg.Clear(newSpan);
            }

            foreach (string gpuKey in AvailableGPUs.Keys)
            {
                AvailableGPUs[gpuKey].Clear(newSpan);
            }

            _updateGPUCounters = false;
        }

        /// <summary>
        /// Rebuilds GPUList only when the helper reports at least one display; with zero, the
        /// previous list stays. It then adds averages for any LUID in GpuLuid2NameMap that has none
        /// yet. Existing averages keep their samples.
        /// </summary>
        private void UpdateGPUAdapterList()
        {
            int count = gpu.GetDisplayCount();

            if (count > 0)
            {
                ObservableCollection<GPUAdapterInfo> gpus = new ObservableCollection<GPUAdapterInfo>();
                for (int i = 0; i < count; i++)
                    gpus.Add(new GPUAdapterInfo(gpu.GetDisplayName(i), i));
                GPUList = gpus;
            }

            // Reinitialize specific GPU usage as new gpu adapters might have become available
            List<string> gpuNames = GPUSpecificUsage.GetGpuNames();
            foreach (string luid in GpuLuid2NameMap.Keys)
            {
                // Skip existing gpu usages if any
                var gpuAverages = (Dictionary<string, RunningAverage>)GPUUsageAvg["GpuSpecificUsage"];
                if (!gpuAverages.ContainsKey(luid))
                {
                    gpuAverages[luid] = new RunningAverage(Settings.Default.GPUUsageSpan * 1000 / Settings.Default.PerfUpdFreq);
                    AvailableGPUs[luid] = new RunningAverage(Settings.Default.GPUUsageSpan * 1000 / Settings.Default.PerfUpdFreq);
                }
            }
        }

        /// <summary>
        /// Returns the adapter whose Name matches the setting, falling back to the first adapter.
        /// It returns null only when the list is missing or empty.
        /// </summary>
        public GPUAdapterInfo GetGPUAdapter(string gpuAdapter)
        {
            if ((GPUList != null) && (GPUList.Count > 0))
            {
                foreach (GPUAdapterInfo info in GPUList)
                    if (gpuAdapter == info.Name)
                        return info;

                return GPUList.ElementAt(0);
            } else return null;
        }

        /// <summary>
        /// Applies the current settings to both timers. A due time of 0 makes them fire at once
        /// with the new period. A due time and period of -1 stop them, but a callback already
        /// running finishes.
        /// </summary>
        public void UpdateMonitoringStatus() {
            bool RunMonitor = ((Settings.Default.ShowMonitorStatus || Settings.Default.EnableAlerts) || KeepRunning);
            if (RunMonitor)
            {
                updateTimer.Change(0, Settings.Default.PerfUpdFreq);
                commitTimer.Change(0, Settings.Default.PerfCommitFreq);
            }
            else
            {
                updateTimer.Change(-1, -1);
                commitTimer.Change(-1, -1);
            }
        }

        /// <summary>
        /// async void so it can serve as a TimerCallback and still await the GPU query. All counter
        /// work except the GPU section runs inside the lock. The await cannot run inside a lock
        /// statement, so the GPU section runs afterwards and can overlap the next tick's locked
        /// section.
        /// </summary>
        private async void Monitor(object state)
        {

            lock (monObj)
            {
                try
                {
                    // Errors during initialize are caught below, so a failed first tick does not
                    // stop later ticks from trying again.
                    if (!initialized)
                        initialize();

                    // Reset average values after system resume from sleep, because system state 
                    // changes like crazy during sleep. In particular, disk counter values will
                    // messed up by queued requests as they atre fulfilled after the system
                    //resumes from sleep
                    if (_clearAll)
                    {
                        CPUAvg.Clear(Settings.Default.CPUUsageSpan * 1000 / Settings.Default.PerfUpdFreq);
                        foreach (RunningAverage avg in CoreAvg)
                        {
                            avg.Clear(Settings.Default.SingleCoreUsageSpan * 1000 / Settings.Default.PerfUpdFreq); 
                        }

                        int cpuNewSpan = Settings.Default.CPUUsageSpan * 1000 / Settings.Default.PerfUpdFreq;
                        foreach (string processorName in AvailableCPUs.Keys)
                        {
                            AvailableCPUs[processorName].Clear(cpuNewSpan);
                        }

                        int storNewSpan = Settings.Default.StorUsageSpan * 1000 / Settings.Default.PerfUpdFreq;
                        foreach (string driveName in AvailableStors.Keys)
                        {
                            AvailableStors[driveName].Clear(storNewSpan);
                        }

                        NetAvg.Clear(Settings.Default.NetworkUsageSpan * 1000 / Settings.Default.PerfUpdFreq);

                        StorAvg.Clear(Settings.Default.StorUsageSpan * 1000 / Settings.Default.PerfUpdFreq);

                        GPUAvg.Clear(Settings.Default.GPUUsageSpan * 1000 / Settings.Default.PerfUpdFreq);

                        int newSpan = Settings.Default.GPUUsageSpan * 1000 / Settings.Default.PerfUpdFreq;
                        ((RunningAverage)GPUUsageAvg["TotalGpuUsage"]).Clear(newSpan);

                        var gpuSpecific = (Dictionary<string, RunningAverage>)GPUUsageAvg["GpuSpecificUsage"];
                        foreach (var avg in gpuSpecific.Values)
                        {
                            avg.Clear(newSpan);
                        }

                        foreach (string luid in AvailableGPUs.Keys)
                        {
                            AvailableGPUs[luid].Clear(newSpan);
                        }
                        MemAvg.Clear(Settings.Default.RAMUsageSpan * 1000 / Settings.Default.PerfUpdFreq);
                        _clearAll = false;
                    }

                    // These rebuilds run after the reset, so averages that are resized here are
                    // not cleared a second time by the resume reset.
                    if (_updateNetCounters)
                        UpdateNetPerformanceCounters();

                    if (_updateStorCounters)
                        UpdateStorPerformanceCounters();

                    if (_updateGPUCounters)
                        UpdateGPUPerformanceCounters();

                    // Update CPU performance counter
                    Dictionary<string, float> cpuUsage = GetPhysicalCpuUsage();
                    foreach (KeyValuePair<string, float> pair in cpuUsage)
                    {
                        // Looks up by the keys of this call, so they must be the keys created in
                        // the constructor. An unknown key throws KeyNotFoundException, and the
                        // lock's catch ends this tick's locked section.
                        AvailableCPUs[pair.Key].Add(Math.Min(100, pair.Value));
                    }

                    // Get CPU Usage WMI == Get CPU Usage task manager
                    float cpuNextVal = GetCpuUsageWmi();

                    // Values above 100 are capped before they are averaged.
                    CPUAvg.Add(Math.Min(100, cpuNextVal));

                    // The alert test and its two bands repeat for each resource below. An average
                    // above 70 raises a High alert. An average above 25 and below 70 raises a
                    // Medium alert. Exactly 70, or 25 and under, raises none. Once the threshold
                    // test passes, the average is cleared whether or not an alert was raised.
                    if (!_clearAll && Settings.Default.EnableAlerts && CPUAvg.IsFull && CPUAvg.Average > Settings.Default.CPUUsageThres)
                    {
                        if (CPUAvg.Average > 70)
                        {
                            EventManagerService.RaiseAddAlertEvent(this, new AlertEventArgs(Resources.HighCPUUsage, Resources.HighCPUUsage_Remedy, AlertSeverity.High));
                        }
                        else if(CPUAvg.Average > 25 && CPUAvg.Average < 70)
                        {
                            EventManagerService.RaiseAddAlertEvent(this, new AlertEventArgs(Resources.MedCPUUsage, Resources.Med_Remedy, AlertSeverity.Medium));
                        }
                        CPUAvg.Clear();
                    }

                    // Update cpu performamce counter for each core
                    for (int i = 0; i < CoreAvg.Length; i++)
                    {
                        // Null entries are processors whose counter failed to be created. Their
                        // averages simply receive no samples.
                        if (cpu_cores[i] != null)
                        {
                            CoreAvg[i].Add(Math.Min(100, cpu_cores[i].NextValue()));
                            if (!_clearAll && Settings.Default.EnableAlerts && CoreAvg[i].IsFull && CoreAvg[i].Average > Settings.Default.SingleCoreUsageThres)
                            {
                                if (CoreAvg[i].Average > 70)
                                {
                                    EventManagerService.RaiseAddAlertEvent(this, new AlertEventArgs(Resources.HighCoreUsage, Resources.HighCoreUsage_Remedy, AlertSeverity.High));
                                }
                                else if (CoreAvg[i].Average > 25 && CoreAvg[i].Average < 70)
                                {
                                    EventManagerService.RaiseAddAlertEvent(this, new AlertEventArgs(Resources.MedCoreUsage, Resources.Med_Remedy, AlertSeverity.Medium));
                                }
                                CoreAvg[i].Clear();
                            }
                        }
                    }

                    // Update network performance counter
                    if (net != null && net_bw != null)
                    {
                        // Bytes Total/sec is in bytes while Current Bandwidth is in bits per
                        // second. Multiplying by 8 converts the units and by 100 gives a
                        // percentage. For example, 12,500,000 bytes/s on a 1,000,000,000 bit/s
                        // link gives 10.
                        NetAvg.Add(Math.Min(100, 800 * (net.NextValue() / net_bw.NextValue())));
                        if (!_clearAll && Settings.Default.EnableAlerts && NetAvg.IsFull && NetAvg.Average > Settings.Default.NetworkUsageThres)
                        {
                            if (NetAvg.Average > 70)
                            {
                                EventManagerService.RaiseAddAlertEvent(this, new AlertEventArgs(Resources.HighNetworkUsage, Resources.HighNetworkUsage_Remedy, AlertSeverity.High));
                            }
                            else if (NetAvg.Average > 25 && NetAvg.Average < 70)
                            {
                                EventManagerService.RaiseAddAlertEvent(this, new AlertEventArgs(Resources.MedNetworkUsage, Resources.Med_Remedy, AlertSeverity.Medium));
                            }
                            NetAvg.Clear();
                        }
                    }

                    // Update storage activity performance counter
                    if (stor != null)
                    {
                        // Per-drive averages are fed only while the selected disk's counter
                        // exists. These values are not capped at 100.
                        Dictionary<string, float> storUsage = StorMonitor.GetUsagePerDrive();
                        foreach (KeyValuePair<string, float> pair in storUsage)
                        {
                            AvailableStors[pair.Key].Add(pair.Value);
                        }

                        StorAvg.Add(Math.Min(100, stor.NextValue()));
                        if (!_clearAll && Settings.Default.EnableAlerts && StorAvg.IsFull && StorAvg.Average > Settings.Default.StorUsageThres)
                        {
                            if (StorAvg.Average > 70)
                            {
                                EventManagerService.RaiseAddAlertEvent(this, new AlertEventArgs(Resources.HighStorUsage, Resources.HighStorUsage_Remedy, AlertSeverity.High));
                            }
                            else if (StorAvg.Average > 25 && StorAvg.Average < 70)
                            {
                                EventManagerService.RaiseAddAlertEvent(this, new AlertEventArgs(Resources.MedStorUsage, Resources.Med_Remedy, AlertSeverity.Medium));
                            }
                            StorAvg.Clear();
                        }
                    }


                    // Update in-use memory percentage performance counter
                    MemAvg.Add(100 * (1 - PerformanceInfo.GetPercentAvailable()));
                    // The value added above is the share in use times 100, so 0.42 available is
                    // stored as 58.
                    if (!_clearAll && Settings.Default.EnableAlerts && MemAvg.IsFull && MemAvg.Average > Settings.Default.RAMUsageThres)
                    {
                        if (MemAvg.Average > 70)
                        {
                            EventManagerService.RaiseAddAlertEvent(this, new AlertEventArgs(Resources.HighMemUsage, Resources.HighMemUsage_Remedy, AlertSeverity.High));
                        }
                        else if (MemAvg.Average > 25 && MemAvg.Average < 70)
                        {
                            EventManagerService.RaiseAddAlertEvent(this, new AlertEventArgs(Resources.MedMemUsage, Resources.Med_Remedy, AlertSeverity.Medium));
                        }
                        MemAvg.Clear();
                    }
                    // Runs only when every step above succeeded. An exception anywhere earlier
                    // skips this update for the tick.
                    systemMeasurement.UpdateSystemUsageAverage(CPUAvg.Average, MemAvg.Average, StorAvg.Average, NetAvg.Average, GPUAvg.Average);
                }
                // A failed initialize still releases IsInitialized callers, which then read false.
                catch (Exception) { initializationWait.Set(); }
            }

            // Update GPU performance counter
            // Outside the lock's catch, so caught here: nothing may escape an async void.
            try
            {
                // Runs only when a GPU adapter was selected. The helper's reading for that adapter
                // is floored at 0 before it goes into GPUAvg.
                if (GPUInfo != null)
                {
                    int GPUCurrUsage = gpu.GetDisplayUsage(GPUInfo.Id);
                    GPUAvg.Add(Math.Max(0, GPUCurrUsage));

                    // _clearAll can become true here, because this section runs after the lock is
                    // released. In that case the alert is held back until the next tick has reset
                    // the averages.
                    if (!_clearAll && Settings.Default.EnableAlerts && GPUAvg.IsFull && GPUAvg.Average > Settings.Default.GPUUsageThres)
                    {
                        if (GPUAvg.Average > 70)
                        {
                            EventManagerService.RaiseAddAlertEvent(this, new AlertEventArgs(Resources.HighGPUUsage, Resources.HighGPUUsage_Remedy, AlertSeverity.High));
                        }
                        else if (GPUAvg.Average > 25 && GPUAvg.Average < 70)
                        {
                            EventManagerService.RaiseAddAlertEvent(this, new AlertEventArgs(Resources.MedGPUUsage, Resources.Med_Remedy, AlertSeverity.Medium));
                        }
                        GPUAvg.Clear();
                    }

                    // Get system level gpu usage
                    Dictionary<string, object> gpuUsage = await systemLevelGPU.GetSystemLevelGpuUsageAsync(default(CancellationToken));
                    // The result must hold a double under "TotalGpuUsage" and a List of (LUID,
                    // usage) tuples under "GpuSpecificUsage". Other types throw
                    // InvalidCastException, which is caught at the end.
                    double totalGpuUsage = (double)gpuUsage["TotalGpuUsage"];
                    ((RunningAverage)GPUUsageAvg["TotalGpuUsage"]).Add(totalGpuUsage == 0 ? GPUCurrUsage : totalGpuUsage);

                    // Update specific gpu usages
                    var gpuSpecific = (Dictionary<string, RunningAverage>)GPUUsageAvg["GpuSpecificUsage"];
                    // LUIDs without an average, such as those skipped in the constructor, are
                    // ignored. For tracked LUIDs, the High band here starts at 70 inclusive, and a
                    // passing threshold test clears both the per-LUID and AvailableGPUs averages.
                    foreach (var (luid, usage) in (List<(string, double)>)gpuUsage["GpuSpecificUsage"])
                    {
                        if (gpuSpecific.ContainsKey(luid))
                        {
                            gpuSpecific[luid].Add(usage);
                            AvailableGPUs[luid].Add(usage);
                            if (!_clearAll && Settings.Default.EnableAlerts && gpuSpecific[luid].IsFull && gpuSpecific[luid].Average > Settings.Default.GPUUsageThres)
                            {
                            
                                if (gpuSpecific[luid].Average >= 70) EventManagerService.RaiseAddAlertEvent(this, new AlertEventArgs(Resources.HighGPUUsage, Resources.HighGPUUsage_Remedy, AlertSeverity.High));
                                else if (gpuSpecific[luid].Average > 25 && gpuSpecific[luid].Average < 70)EventManagerService.RaiseAddAlertEvent(this, new AlertEventArgs(Resources.MedGPUUsage, Resources.Med_Remedy, AlertSeverity.Medium));
                                gpuSpecific[luid].Clear();
                                AvailableGPUs[luid].Clear();
                            }
                        
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Builds a percent measurement type named from the resource. For example, "CPU" gives
        /// "%CPU Utilization" with unit label "%".
        /// </summary>
        private MeasurementType CreateUsageMeasurementType(string name)
        {
            MeasurementType mType = new MeasurementType();
            mType.Name = "%" + name + " Utilization";
            mType.UnitName = "Percent";
            mType.UnitLabel = "%";
            return mType;
        }
        
        /// <summary>
        /// Every usage measurement has a maximum value of 100. IsSystem is stored as 1 or 0.
        /// Non-GPU measurements keep the default GPU name "N/A".
        /// </summary>
        private Measurement CreateUsageMeasurement(double value, MeasurementType type, string appName, bool isSystem, string gpuName="N/A")
        {
            Measurement measurement = new Measurement();
            measurement.AppName = appName;
            measurement.IsSystem = isSystem ? 1 : 0;
            measurement.Value = value;
            measurement.MaxValue = 100;
            measurement.Type = type;
            measurement.GpuName = gpuName;
            return measurement;
        }

        /// <summary>
        /// Always produces the four CPU, RAM, disk and network measurements, then GPU measurements
        /// from one of two input shapes. App data carries raw doubles and a list of (name, usage)
        /// pairs. System data carries GPUUsageAvg with its RunningAverage entries, whose averages
        /// are read. With two tracked LUIDs, the result holds 4 + 1 + 2 = 7 measurements.
        /// </summary>
        private Measurement[] CreateUsageMeasurements(double cpuUsage, double ramUsage, double diskUsage, double networkUsage, 
            Dictionary<string, object> gpuUsage,
            string defaultGpuName = "TotalGpuUsage", 
            string appName = "System", bool isSystem = true)
        {
            List<Measurement> measurements = new List<Measurement>
            {
                CreateUsageMeasurement(cpuUsage, CreateUsageMeasurementType("CPU"), appName, isSystem),
                CreateUsageMeasurement(ramUsage, CreateUsageMeasurementType("RAM"), appName, isSystem),
                CreateUsageMeasurement(diskUsage, CreateUsageMeasurementType("Disk"), appName, isSystem),
                CreateUsageMeasurement(networkUsage, CreateUsageMeasurementType("Network"), appName, isSystem)
            };
            if (!isSystem)
            {
                measurements.Add(CreateUsageMeasurement((double)gpuUsage["TotalGpuUsage"], CreateUsageMeasurementType("GPU"), appName, isSystem, defaultGpuName));

                var gpuSpecific = (List<(string, double)>)gpuUsage["GpuSpecificUsage"];
                foreach (var (gpuName, usage) in gpuSpecific)
                {
                    measurements.Add(CreateUsageMeasurement(usage, CreateUsageMeasurementType("GPU"), appName, isSystem, gpuName));
                }
            }
            else
            {
                measurements.Add(CreateUsageMeasurement(((RunningAverage)gpuUsage["TotalGpuUsage"]).Average, CreateUsageMeasurementType("GPU"), appName, isSystem, defaultGpuName));
                var gpuSpecific = (Dictionary<string, RunningAverage>)gpuUsage["GpuSpecificUsage"];
                foreach (var pair in gpuSpecific)
                {
                    measurements.Add(CreateUsageMeasurement(pair.Value.Average, CreateUsageMeasurementType("GPU"), appName, isSystem, pair.Key));
                }
            }
                return measurements.ToArray();
        }

        /// <summary>
        /// Runs on commitTimer and reads the averages without taking monObj. The GPU total comes
        /// from GPUUsageAvg["TotalGpuUsage"], not from GPUAvg.
        /// </summary>
        private void CommitSystemUsage(object state)
        {
            foreach(Measurement measurement in CreateUsageMeasurements(CPUAvg.Average, MemAvg.Average, StorAvg.Average, NetAvg.Average, GPUUsageAvg))
            {
                MainWindow.GetMainWindow().AddMeasurement(measurement);
            }
        }

        /// <summary>
        /// The app dictionary must contain double values under the four Average*Usage keys. Under
        /// "AverageGpuUsage" it must hold the raw shape that CreateUsageMeasurements expects when
        /// isSystem is false.
        /// </summary>
        private void CommitAppUsage(string appName, Dictionary<string, object> appUsage)
        {
            Measurement[] appMeasurements = CreateUsageMeasurements((double)appUsage["AverageCpuUsage"],
                (double)appUsage["AverageMemUsage"],
                (double)appUsage["AverageStorUsage"],
                (double)appUsage["AverageNetUsage"],
                (Dictionary<string, object>)appUsage["AverageGpuUsage"],
                "TotalGpuUsage",
                appName,
                false
                );
            foreach(Measurement measurement in appMeasurements)
            {
                MainWindow.GetMainWindow().AddMeasurement(measurement);
            }
        }

        /// <summary>
        /// Stops the sampling and commit timers first and waits at most 5000 ms on one handle that
        /// both timers' Dispose calls signal. Only after that are the counters, GPU helper, app
        /// timers and app sampler released.
        /// </summary>
        public void Dispose()
        {
            using (ManualResetEvent waitHandle = new ManualResetEvent(false))
            {
                updateTimer?.Dispose(waitHandle);
                commitTimer?.Dispose(waitHandle);
                waitHandle.WaitOne(5000);
            }
            net?.Dispose();
            net_bw?.Dispose();
            gpu?.Dispose();
            stor?.Dispose();
            appDBWriteTimer?.Dispose();
            appSamplingTimer?.Dispose();
            appUsage?.Dispose();
            if (cpu_cores != null)
                foreach (var c in cpu_cores)
                    c?.Dispose();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChangedEventArgs args = new PropertyChangedEventArgs(propertyName);
                PropertyChanged(this, args);
            }
        }

        /// <summary>
        /// Initialized on first use of the type. Because the constructor starts all the timers, the
        /// first access to Default also starts monitoring.
        /// </summary>
        public static PerfMonitor Default { get; } = new PerfMonitor();
    }
}
