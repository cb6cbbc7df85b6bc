using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Tuner
{
    /// <summary>
    /// Disk activity per drive, from the LogicalDisk "% Disk Time" counters. The drives are read
    /// once at construction, so every reading carries the same keys as GetDriveNames.
    /// </summary>
    class StorMonitor
    {
        private readonly Dictionary<string, PerformanceCounter> counters = new Dictionary<string, PerformanceCounter>();

        public StorMonitor()
        {
            foreach (string name in new PerformanceCounterCategory("LogicalDisk").GetInstanceNames().OrderBy(n => n))
            {
                if (name != "_Total")
                    counters[name] = new PerformanceCounter("LogicalDisk", "% Disk Time", name);
            }
        }

        public List<string> GetDriveNames()
        {
            return counters.Keys.ToList();
        }

        /// <summary>
        /// "% Disk Time" can pass 100 with queued requests, so each value is held to 0 to 100. A drive
        /// removed since start reads 0, so the other drives and the keys stay as they were.
        /// </summary>
        public Dictionary<string, float> GetUsagePerDrive()
        {
            return counters.ToDictionary(pair => pair.Key, pair => Math.Max(0, Math.Min(100, Read(pair.Value))));
        }

        private static float Read(PerformanceCounter counter)
        {
            try
            {
                return counter.NextValue();
            }
            catch (InvalidOperationException)
            {
                return 0;
            }
        }
    }
}
