/*
 * Samples per-adapter GPU utilisation from the Windows "GPU Engine" performance counters, for the
 * whole system or for one process, and returns it as a dictionary holding "TotalGpuUsage" and
 * "GpuSpecificUsage". Counter instance names are cached for 10 seconds. A LUID-to-name map built
 * through DXGI and a name-to-memory map read from WMI are cached for 5 minutes, and these let
 * readings be named and weighted. The constructor warms all three caches in the background. Two
 * semaphores stop overlapping system-level or app-level sampling runs. Any failure is logged to
 * the console and yields zero usage instead of an exception.
 */
using SharpDX.DXGI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Tuner
{
    /// <summary>
    /// Holds the caches and locks shared by both sampling paths, so one long-lived instance keeps
    /// reusing its cached metadata between calls.
    /// </summary>
    public class GPUSpecificUsage : IDisposable
    {
        /// <summary>
        /// Adapter LUID string, formatted as "0x" plus uppercase hex, mapped to the trimmed DXGI
        /// adapter description. Entries are added or overwritten and never removed.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _gpuLuidToNameCache;
        /// <summary>
        /// WMI Win32_VideoController Name mapped to AdapterRAM in megabytes. It is keyed by name,
        /// so two adapters reporting the same name share one entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, double> _gpuNameToCapacityCache;
        /// <summary>
        /// Lets only one GetAppLevelGpuUsageAsync run sample counters at a time.
        /// </summary>
        private readonly SemaphoreSlim _counterSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Lets only one GetSystemLevelGpuUsageAsync run at a time.
        /// </summary>
        private readonly SemaphoreSlim _systemUpdateSemaphore = new SemaphoreSlim(1, 1);
        private bool _disposed = false;
        /// <summary>
        /// Starts at MinValue so the first capacity lookup always queries WMI.
        /// </summary>
        private DateTime _lastCapacityCacheUpdate = DateTime.MinValue;
        /// <summary>
        /// Shared by both LUID-map methods, so a refresh through either one satisfies the other's
        /// 5-minute check.
        /// </summary>
        private DateTime _lastLuidMappingUpdate = DateTime.MinValue;
        private readonly TimeSpan _metadataCacheTimeout = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Last non-empty instance list. It is never set to an empty array, so a failed refresh
        /// keeps no stale empty result.
        /// </summary>
        private string[] _currentGpuInstances = Array.Empty<string>();
        private DateTime _lastInstancesUpdate = DateTime.MinValue;
        private readonly TimeSpan _instancesUpdateInterval = TimeSpan.FromSeconds(10);
        [DllImport("kernel32.dll")]
        private static extern IntPtr OpenThread(uint dwDesiredAccess, bool bInheritHandle, uint dwThreadId);
        [DllImport("kernel32.dll")]
        private static extern int ResumeThread(IntPtr hThread);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);
        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        /// <summary>
        /// Returns at once. The cache warm-up runs on the thread pool and is not awaited, so early
        /// callers may find empty caches and fetch the data themselves.
        /// </summary>
        public GPUSpecificUsage()
        {
            _gpuLuidToNameCache = new ConcurrentDictionary<string, string>();
            _gpuNameToCapacityCache = new ConcurrentDictionary<string, double>();
            // Any exception in the warm-up is only logged. Callers then build the caches on their
            // own first use.
            Task.Run(async () => {
                try {
                    await GetGpuInstancesAsync();
                    await GetGpuLuidToNameMapAsync();
                    await GetGpuCapacitiesAsync();
                    // Within the 10-second instance window this returns the list fetched two lines
                    // above without asking Windows again.
                    var instances = await GetGpuInstancesAsync();
                    if (instances.Length > 0) {
                        // Opens and reads the first instance's counter once, and only for its side
                        // effect; the value is thrown away.
                        using (var counter = new PerformanceCounter("GPU Engine", "Utilization Percentage", instances[0], readOnly: true)) {
                            counter.NextValue();
                        }
                    }
                }
                catch (Exception ex) {
                    Console.WriteLine($"Background initialization failed: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Copies the cache as it stands, with no refresh. The copy is empty until some lookup has
        /// filled the cache.
        /// </summary>
        public Dictionary<string, string> getLuidToNameMap()
        {
            return _gpuLuidToNameCache.ToDictionary(entry => entry.Key, entry => entry.Value);
        }
        /// <summary>
        /// Synchronous version of GetGpuLuidToNameMapAsync with the same cache check and fallback.
        /// It blocks the calling thread until the DXGI enumeration ends.
        /// </summary>
        public Dictionary<string, string> GetGpuLuidToNameMap()
        {
            // Uses the cache only if it is non-empty and was refreshed less than 5 minutes ago. An
            // empty cache always forces enumeration.
            if ((DateTime.Now - _lastLuidMappingUpdate) < _metadataCacheTimeout && _gpuLuidToNameCache.Count > 0)
            {
                return _gpuLuidToNameCache.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            }
            var mapping = new Dictionary<string, string>();
            try
            {
                // Wait() rethrows a failure inside the task as an AggregateException, and the
                // catch below handles that too.
                Task.Run(() => {
                    using (var factory = new Factory1())
                    {
                        int adapterCount = factory.GetAdapterCount();
                        for (int i = 0; i < adapterCount; i++)
                        {
                            using (var adapter = factory.GetAdapter(i))
                            {
                                var desc = adapter.Description;
                                // X8 pads to at least eight uppercase hex digits, so a LUID value
                                // of 0xD1A2 becomes "0x0000D1A2". Readings are named only when the
                                // text taken from a counter instance equals this string exactly.
                                string luidStr = $"0x{desc.Luid:X8}";
                                string gpuName = desc.Description.Trim();
                                mapping[luidStr] = gpuName;
                                _gpuLuidToNameCache[luidStr] = gpuName;
                            }
                        }
                    }
                    // The timestamp is set only after every adapter was read. A partial failure
                    // leaves the cache partly updated but still counted as stale.
                    _lastLuidMappingUpdate = DateTime.Now;
                }).Wait();
            }
            catch (Exception ex)
            {
                // On failure an older non-empty cache is preferred. Otherwise the entries gathered
                // before the error are returned, which may be none.
                Console.WriteLine($"Error getting GPU LUID to name mapping: {ex.Message}");
                if (_gpuLuidToNameCache.Count > 0)
                {
                    return _gpuLuidToNameCache.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                }
            }
            return mapping;
        }
        private async Task<string[]> GetGpuInstancesAsync(CancellationToken cancellationToken = default)
        {
            // A non-empty list fetched in the last 10 seconds is reused. An empty list always
            // triggers a new query.
            if ((DateTime.Now - _lastInstancesUpdate) < _instancesUpdateInterval && _currentGpuInstances.Length > 0)
            {
                return _currentGpuInstances;
            }
            return await GetGpuInstancesWithRetryAsync(cancellationToken);
        }
        /// <summary>
        /// Makes up to maxRetries attempts. Each one reads the "GPU Engine" category directly, then
        /// runs the SystemSettings handling, then reads it again through the full category list,
        /// and backs off before the next attempt. An empty array means every attempt failed or the
        /// token was cancelled.
        /// </summary>
        private async Task<string[]> GetGpuInstancesWithRetryAsync(CancellationToken cancellationToken = default,int maxRetries = 3,int retryDelayMs = 500)
        {
            int attempt = 0;
            while (attempt < maxRetries && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Frees the counter library's shared resources before each attempt, so the
                    // category is read afresh rather than from earlier loaded data.
                    PerformanceCounter.CloseSharedResources();
                    try
                    {
                        var category = new PerformanceCounterCategory("GPU Engine");
                        var instances = category.GetInstanceNames();

                        // An empty instance list counts as not ready, just like an exception, and
                        // moves on to the fallback steps.
                        if (instances.Length > 0)
                        {
                            _currentGpuInstances = instances;
                            _lastInstancesUpdate = DateTime.Now;
                            return instances;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Exception in fetching GPU Engine counters: {ex.Message}");
                    }

                    // This relies on static MainWindow state. With the flag already set, every
                    // process named SystemSettings is ended. Otherwise the alert is shown, unless
                    // dialogs are suppressed or one is open, and the flag is checked again after
                    // ShowProcessAlert returns.
                    if (MainWindow.disableSystemSettings){
                        KillProcess("SystemSettings");
                    }
                    else if (!MainWindow.preventDialog && !MainWindow.isDialogOpen)
                    {
                        MainWindow.ShowProcessAlert();
                        if (MainWindow.disableSystemSettings)
                        {
                            KillProcess("SystemSettings");
                        }
                    }

                    // Second path: the category is found by exact name among all categories
                    // instead of being built directly.
                    var allCategories = PerformanceCounterCategory.GetCategories();
                    var gpuCategory = allCategories.FirstOrDefault(c => c.CategoryName == "GPU Engine");

                    if (gpuCategory != null)
                    {
                        var instances = gpuCategory.GetInstanceNames();
                        if (instances.Length > 0)
                        {
                            _currentGpuInstances = instances;
                            _lastInstancesUpdate = DateTime.Now;
                            return instances;
                        }
                    }
                    // The delay doubles with each attempt: with the defaults it is 500, 1000 and
                    // then 2000 ms. The last attempt also waits before the loop gives up.
                    int delayTime = retryDelayMs * (int)Math.Pow(2, attempt);
                    Console.WriteLine($"Attempt {attempt + 1}: Category not ready, waiting {delayTime}ms...");
                    await Task.Delay(delayTime, cancellationToken);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Attempt {attempt + 1} failed: {ex.Message}");
                    // A failure on the last attempt, or after cancellation, returns at once with
                    // no back-off. Cancellation during the try block's delay lands here and ends
                    // the loop the same way.
                    if (attempt == maxRetries - 1 || cancellationToken.IsCancellationRequested)
                        return Array.Empty<string>();
                    int delayTime = retryDelayMs * (int)Math.Pow(2, attempt);
                    await Task.Delay(delayTime, cancellationToken);
                }

                attempt++;
            }

            return Array.Empty<string>();
        }

        /// <summary>
        /// Ends every process with the given name and waits for each to exit. A failure on one
        /// process is logged and the rest are still handled.
        /// </summary>
        static void KillProcess(string processName)
        {
            Process[] processes = Process.GetProcessesByName(processName);
            if (processes.Length == 0)
            {
                Console.WriteLine($"{processName}.exe is not running.");
                return;
            }
            foreach (Process process in processes)
            {
                try
                {
                    process.Kill();
                    process.WaitForExit();
                    Console.WriteLine($"{processName}.exe was terminated.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error terminating {processName}.exe: {ex.Message}");
                }
                finally
                {
                    // Each Process object is disposed whether or not it was killed.
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Same cache scheme as the LUID map: a non-empty cache younger than 5 minutes is copied.
        /// Otherwise WMI is queried on the thread pool and both the result and the cache are
        /// filled.
        /// </summary>
        private async Task<Dictionary<string, double>> GetGpuCapacitiesAsync()
        {
            if ((DateTime.Now - _lastCapacityCacheUpdate) < _metadataCacheTimeout && _gpuNameToCapacityCache.Count > 0)
            {
                return _gpuNameToCapacityCache.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            }
            Dictionary<string, double> gpuCapacities = new Dictionary<string, double>();
            try
            {
                await Task.Run(() =>
                {
                    using (var searcher = new ManagementObjectSearcher("select Name, AdapterRAM from Win32_VideoController"))
                    {
                        foreach (ManagementObject mo in searcher.Get())
                        {
                            string gpuName = mo["Name"].ToString();
                            // Turns bytes into megabytes: 2147483648 / 1048576 = 2048.
                            double capacity = Convert.ToDouble(mo["AdapterRAM"]) / (1024 * 1024);
                            gpuCapacities[gpuName] = capacity;
                            _gpuNameToCapacityCache[gpuName] = capacity;
                        }
                    }
                    // The timestamp is set only after every WMI row was read.
                    _lastCapacityCacheUpdate = DateTime.Now;
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error retrieving GPU capacities: {ex.Message}");
                // A non-empty older cache wins over a partial result. If there is none, whatever
                // was gathered before the error is returned.
                if (_gpuNameToCapacityCache.Count > 0)
                {
                    return _gpuNameToCapacityCache.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                }
            }
            return gpuCapacities;
        }
        /// <summary>
        /// System-wide sample. It reads every engine instance once through
        /// ProcessCounterInstanceAsync, keeps the highest reading per LUID, and weights each LUID
        /// by its adapter's memory share. The result gives a total plus a list of (LUID, usage)
        /// pairs.
        /// </summary>
        public async Task<Dictionary<string, object>> GetSystemLevelGpuUsageAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                var instances = await GetGpuInstancesAsync(cancellationToken);
                // With no instances it returns the same zero shape as EmptyResult.
                if (instances.Length == 0)
                {
                    return new Dictionary<string, object>
                    {
                        { "TotalGpuUsage", 0.0 },
                        { "GpuSpecificUsage", new List<(string, double)>() }
                    };
                }
                // If another system-level run holds the lock for more than 2 seconds, this call
                // gives up with zero usage rather than queueing. After Dispose the wait throws,
                // and the outer catch also returns the empty result.
                if (!await _systemUpdateSemaphore.WaitAsync(TimeSpan.FromSeconds(2), cancellationToken))
                {
                    return new Dictionary<string, object>
                    {
                        { "TotalGpuUsage", 0.0 },
                        { "GpuSpecificUsage", new List<(string, double)>() }
                    };
                }

                try
                {
                    // Checked after the semaphore is taken, so the finally still releases it.
                    if (_disposed)
                        return EmptyResult();

                    // Create tasks first to start them concurrently
                    var gpuLuidToNameTask = GetGpuLuidToNameMapAsync(cancellationToken);
                    var gpuNameToCapacityTask = GetGpuCapacitiesAsync();

                    // Wait for both tasks to complete
                    await Task.WhenAll(gpuLuidToNameTask, gpuNameToCapacityTask);

                    // Retrieve the tasks’ results after completion
                    var gpuLuidToNameMap = await gpuLuidToNameTask;
                    var gpuNameToCapacity = await gpuNameToCapacityTask;



                    var groupedReadings = new Dictionary<string, double>();
                    var processingTasks = new List<Task<(string, double)>>();

                    // Instances are queued in groups of ten. Each task starts as AddRange
                    // enumerates its group, so all groups run at once, apart from the pauses.
                    for (int i = 0; i < instances.Length; i += 10)
                    {
                        var batch = instances.Skip(i).Take(10);
                        var batchTasks = batch.Select(async instance => {
                            return await ProcessCounterInstanceAsync(instance, gpuLuidToNameMap);
                        });

                        processingTasks.AddRange(batchTasks);

                        // With more than 50 instances, starting each new group is held back by 50
                        // ms. For 120 instances that gives 11 pauses, about 550 ms.
                        if (instances.Length > 50 && i + 10 < instances.Length)
                        {
                            await Task.Delay(50, cancellationToken);
                        }
                    }

                    // Every counter task is awaited together. A failed instance returns (null, 0)
                    // instead of throwing, so one bad counter cannot fail the batch.
                    var results = await Task.WhenAll(processingTasks);
                    var gpuSpecificSamples = new Dictionary<string, List<double>>();

                    // Failed reads with a null LUID are dropped. An instance name without a LUID
                    // yields "Not Found" instead, so those readings are still grouped under that
                    // key.
                    foreach (var (luid, value) in results.Where(r => r.Item1 != null))
                    {
                        if (!groupedReadings.ContainsKey(luid))
                        {
                            groupedReadings[luid] = value;
                        }
                        else
                        {
                            // A LUID has one instance per engine, so the busiest engine is taken
                            // as the adapter's usage. Readings of 30 and 70 give 70.
                            groupedReadings[luid] = Math.Max(groupedReadings[luid], value);
                        }
                    }

                    // Each list gets exactly one value here, so the Average calls below return
                    // that value unchanged.
                    foreach (var kvp in groupedReadings)
                    {
                        if (!gpuSpecificSamples.ContainsKey(kvp.Key))
                        {
                            gpuSpecificSamples[kvp.Key] = new List<double>();
                        }
                        gpuSpecificSamples[kvp.Key].Add(kvp.Value);
                    }

                    double totalCapacity = gpuNameToCapacity.Values.Sum();
                    // Readings are keyed by LUID and capacities by adapter name, so each LUID is
                    // looked up through its name and weighted by its share of total adapter
                    // memory. For example, 8192 MB at 40% plus 2048 MB at 10% gives 40*0.8 + 10*0.2
                    // = 34. LUIDs whose name has no capacity add nothing here but are still listed
                    // in GpuSpecificUsage.
                    Func<string, string> nameOf = luid => gpuLuidToNameMap.TryGetValue(luid, out string name) ? name : "";
                    double weightedTotalUsage = totalCapacity > 0 ?
                        gpuSpecificSamples.Where(kvp => gpuNameToCapacity.ContainsKey(nameOf(kvp.Key)))
                            .Sum(kvp => kvp.Value.Average() * (gpuNameToCapacity[nameOf(kvp.Key)] / totalCapacity)) : 0;

                    // Every grouped LUID is reported, including "Not Found" and LUIDs with no
                    // known name or capacity.
                    var gpuSpecificAverages = gpuSpecificSamples
                        .Select(kvp => (kvp.Key, kvp.Value.Average()))
                        .ToList();

                    return new Dictionary<string, object>
                    {
                        { "TotalGpuUsage", weightedTotalUsage },
                        { "GpuSpecificUsage", gpuSpecificAverages }
                    };
                }
                finally
                {
                    // Released in finally, so an exception after the wait cannot leave later
                    // system-level calls waiting until timeout.
                    _systemUpdateSemaphore.Release();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Exception in GetSystemLevelGpuUsage: {ex.Message}");
                return EmptyResult();
            }
        }
        /// <summary>
        /// Reads one engine counter twice, 50 ms apart, and returns the second reading with the
        /// LUID taken from the instance name. The looked-up GPU name is not part of the result.
        /// </summary>
        private async Task<(string, double)> ProcessCounterInstanceAsync(string instance, Dictionary<string, string> gpuLuidToNameMap)
        {
            try
            {
                string gpuId = ExtractGpuId(instance);
                string luidPart = ExtractLuidPart(gpuId);
                string gpuName = gpuLuidToNameMap.ContainsKey(luidPart) ? gpuLuidToNameMap[luidPart] : "Unknown GPU";

                using (var counter = new PerformanceCounter("GPU Engine", "Utilization Percentage", instance, readOnly: true))
                {
                    // The first NextValue only sets a baseline for this counter. The second
                    // reading is measured over the 50 ms in between.
                    counter.NextValue();
                    await Task.Delay(50);
                    double value = counter.NextValue();

                    return (luidPart, value);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error processing counter instance {instance}: {ex.Message}");
                // A null LUID marks a failure, and the caller filters it out.
                return (null, 0);
            }
        }

        /// <summary>
        /// Samples one process for about samplingDurationInSeconds, taking two rounds per second.
        /// Its counter instances are grouped by "name LUID", each group's busiest engine is taken
        /// per round, the groups are summed into a round total, and both totals and per-group
        /// values are averaged over the rounds.
        /// </summary>
        public async Task<Dictionary<string, object>> GetAppLevelGpuUsageAsync(Process process,int samplingDurationInSeconds = 2,CancellationToken cancellationToken = default)
        {
            // An exited or null process gets zero usage without taking the semaphore.
            if (process == null || process.HasExited)
            {
                return EmptyResult();
            }
            try
            {
                // Waits up to 1 second for another app-level run to finish, then returns zero
                // usage.
                if (!await _counterSemaphore.WaitAsync(TimeSpan.FromSeconds(1), cancellationToken))
                {
                    return EmptyResult();
                }
                try
                {
                    int pid = process.Id;
                    string processName = process.ProcessName;
                    var allGpuInstances = await GetGpuInstancesAsync(cancellationToken);
                    // Counter instance names carry the owning process as "pid_<id>_"; the closing
                    // underscore keeps pid 12 from matching pid 123.
                    var processInstances = allGpuInstances.Where(instance => instance.Contains($"pid_{pid}_")).ToArray();
                    // A process with no GPU engine instances in the cached list is reported as
                    // zero usage.
                    if (processInstances.Length == 0)
                    {
                        return EmptyResult();
                    }
                    var gpuLuidToNameTask = GetGpuLuidToNameMapAsync(cancellationToken);
                    var gpuNameToCapacityTask = GetGpuCapacitiesAsync();
                    await Task.WhenAll(gpuLuidToNameTask, gpuNameToCapacityTask);
                    var gpuLuidToNameMap = await gpuLuidToNameTask;
                    var gpuNameToCapacity = await gpuNameToCapacityTask;
                    var gpuNameToInstances = new Dictionary<string, List<string>>();
                    foreach (var instance in processInstances)
                    {
                        string gpuId = ExtractGpuId(instance);
                        string luid = ExtractLuidPart(gpuId);
                        string gpuName = gpuLuidToNameMap.ContainsKey(luid) ? gpuLuidToNameMap[luid] : "Unknown GPU";
                        // The LUID is added to the name so that adapters with the same
                        // description, or unknown ones, stay apart: for example "Unknown GPU
                        // 0x0000D1A2".
                        gpuName = gpuName + " " + luid;
                        if (!gpuNameToInstances.ContainsKey(gpuName))
                        {
                            gpuNameToInstances[gpuName] = new List<string>();
                        }
                        gpuNameToInstances[gpuName].Add(instance);
                    }
                    var totalUsageSamples = new List<double>();
                    var gpuSpecificSamples = new Dictionary<string, List<double>>();
                    foreach (var gpuName in gpuNameToInstances.Keys)
                    {
                        gpuSpecificSamples[gpuName] = new List<double>();
                    }
                    // Two rounds per second: the default 2 seconds gives 4 rounds with 3 gaps of
                    // 500 ms. A value of 0 or less runs no rounds, and both averages come out 0.
                    int sampleCount = samplingDurationInSeconds * 2;
                    int sampleIntervalMs = 500;
                    for (int i = 0; i < sampleCount && !cancellationToken.IsCancellationRequested; i++)
                    {
                        var currentGpuUsages = new Dictionary<string, double>();
                        var samplingTasks = new List<Task>();
                        foreach (var kvp in gpuNameToInstances)
                        {
                            string gpuName = kvp.Key;
                            var instances = kvp.Value;
                            // One task per GPU group runs on the thread pool. The two plain
                            // dictionaries they write are shared, hence the locks below.
                            samplingTasks.Add(Task.Run(async () => {
                                double maxGpuUsage = await SampleGpuInstancesAsync(instances);
                                lock (currentGpuUsages)
                                {
                                    currentGpuUsages[gpuName] = maxGpuUsage;
                                }

                                lock (gpuSpecificSamples)
                                {
                                    gpuSpecificSamples[gpuName].Add(maxGpuUsage);
                                }
                            }));
                        }
                        await Task.WhenAll(samplingTasks);
                        // Per-GPU peaks are added across adapters, so two GPUs at 40% and 30% make
                        // a 70% round total.
                        double totalGpuUsage = currentGpuUsages.Values.Sum();
                        totalUsageSamples.Add(totalGpuUsage);
                        // No delay follows the last round. Cancellation during a delay throws, and
                        // the outer catch returns the empty result after the finally releases the
                        // lock.
                        if (i < sampleCount - 1 && !cancellationToken.IsCancellationRequested)
                        {
                            await Task.Delay(sampleIntervalMs, cancellationToken);
                        }
                    }
                    // A cancelled run returns zero usage and no partial averages.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return EmptyResult();
                    }
                    // Averages the round totals. Totals of 70, 50, 60 and 20 give 50.
                    double averageTotalUsage = totalUsageSamples.Count > 0
                        ? totalUsageSamples.Average() : 0;
                    var gpuSpecificAverages = gpuSpecificSamples
                        .Select(kvp => (kvp.Key, kvp.Value.Count > 0 ? kvp.Value.Average() : 0))
                        .ToList();
                    return new Dictionary<string, object>
                    {
                        { "TotalGpuUsage", averageTotalUsage },
                        { "GpuSpecificUsage", gpuSpecificAverages }
                    };
                }
                finally
                {
                    // Always released, including on cancellation or error.
                    _counterSemaphore.Release();
                }
            }
            catch (Exception ex)
            {
                // Any failure, cancellation included, returns the zero-usage result rather than
                // throwing to the caller.
                Console.WriteLine($"Exception in GetAppLevelGpuUsage: {ex.Message}");
                return EmptyResult();
            }
        }

        /// <summary>
        /// Reads each instance in turn with two NextValue calls 10 ms apart and returns the highest
        /// reading. Instances that fail are skipped, and it returns 0 if none succeed.
        /// </summary>
        private async Task<double> SampleGpuInstancesAsync(List<string> instances)
        {
            if (instances == null || instances.Count == 0) return 0;
            var readings = new List<double>();

            foreach (var instance in instances)
            {
                try
                {
                    using (var counter = new PerformanceCounter("GPU Engine", "Utilization Percentage", instance, readOnly: true))
                    {
                        counter.NextValue();
                        await Task.Delay(10);
                        readings.Add(counter.NextValue());
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Failed to read counter value for {instance}: {ex.Message}");
                }
            }
            return readings.Count > 0 ? readings.Max() : 0;
        }
        /// <summary>
        /// Builds the zero-usage shape used for every early exit, with the same keys and value
        /// types as a real result.
        /// </summary>
        private Dictionary<string, object> EmptyResult()
        {
            return new Dictionary<string, object>
            {
                { "TotalGpuUsage", 0.0 },
                { "GpuSpecificUsage", new List<(string, double)>() }
            };
        }
        /// <summary>
        /// Enumerates DXGI adapters directly, with no cache, and returns their trimmed descriptions
        /// in adapter order. On error the names read so far are kept.
        /// </summary>
        public static List<string> GetGpuNames()
        {
            var gpuNames = new List<string>();
            try
            {
                using (var factory = new Factory1())
                {
                    int adapterCount = factory.GetAdapterCount();
                    for (int i = 0; i < adapterCount; i++)
                    {
                        using (var adapter = factory.GetAdapter(i))
                        {
                            var description = adapter.Description;
                            gpuNames.Add(description.Description.Trim());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error getting GPU names: {ex.Message}");
            }
            return gpuNames;
        }
        /// <summary>
        /// Takes the second hex number from an id such as "luid_0x00000000_0x0000D1A2_phys_0",
        /// giving "0x0000D1A2". On no match, an empty id included, it returns the literal "Not
        /// Found", which then acts as a grouping key.
        /// </summary>
        internal static string ExtractLuidPart(string input)
        {
            Match match = Regex.Match(input, @"luid_0x\d+_(0x[\da-fA-F]+)_phys_\d+");
            return match.Success ? match.Groups[1].Value : "Not Found";
        }
        /// <summary>
        /// Cuts the "luid_&lt;hex&gt;_&lt;hex&gt;_phys_&lt;n&gt;" part out of a full instance name
        /// and returns an empty string if there is none.
        /// </summary>
        internal static string ExtractGpuId(string instanceName)
        {
            Match match = Regex.Match(instanceName, @"(luid_0x[\da-fA-F]+_0x[\da-fA-F]+_phys_\d+)");
            return match.Success ? match.Groups[0].Value : "";
        }
        /// <summary>
        /// Returns a LUID-to-name copy, using the cache when it is non-empty and younger than 5
        /// minutes. Otherwise it enumerates DXGI adapters on the thread pool and refreshes the
        /// shared cache.
        /// </summary>
        public async Task<Dictionary<string, string>> GetGpuLuidToNameMapAsync(CancellationToken cancellationToken = default)
        {
            if ((DateTime.Now - _lastLuidMappingUpdate) < _metadataCacheTimeout && _gpuLuidToNameCache.Count > 0)
            {
                return _gpuLuidToNameCache.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            }
            var mapping = new Dictionary<string, string>();
            try
            {
                // The token only stops the work from starting. Once enumeration has begun it runs
                // to the end.
                await Task.Run(() =>
                {
                    using (var factory = new Factory1())
                    {
                        int adapterCount = factory.GetAdapterCount();
                        for (int i = 0; i < adapterCount; i++)
                        {
                            using (var adapter = factory.GetAdapter(i))
                            {
                                var desc = adapter.Description;
                                string luidStr = $"0x{desc.Luid:X8}";
                                string gpuName = desc.Description.Trim();

                                mapping[luidStr] = gpuName;
                                _gpuLuidToNameCache[luidStr] = gpuName;
                            }
                        }
                    }
                    _lastLuidMappingUpdate = DateTime.Now;
                }, cancellationToken);
            }
            catch (Exception ex)
            {
                // Cancellation or a DXGI error lands here, and an older non-empty cache is then
                // preferred over the partial result.
                Console.WriteLine($"Error getting GPU LUID to name mapping: {ex.Message}");
                if (_gpuLuidToNameCache.Count > 0)
                {
                    return _gpuLuidToNameCache.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                }
            }
            return mapping;
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Only the managed call path disposes the semaphores. The finalizer path only sets the
        /// flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (disposing)
            {
                _counterSemaphore.Dispose();
                _systemUpdateSemaphore.Dispose();
            }
            _disposed = true;
        }
        /// <summary>
        /// Sets the disposed flag if Dispose was never called. The semaphores are left for their
        /// own cleanup.
        /// </summary>
        ~GPUSpecificUsage()
        {
            Dispose(false);
        }
    }
}
