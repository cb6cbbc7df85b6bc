using SharpDX.DXGI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace TunerHelper
{
    /// <summary>
    /// Load per graphics adapter. The adapters come from DXGI; the load is read from the "GPU
    /// Engine" counters whose instance names carry the adapter's LUID, the way Task Manager
    /// shows it: the busiest engine type, summed over its instances.
    /// </summary>
    public class GraphicsUsage : IDisposable
    {
        private readonly List<(string Name, string Luid)> adapters = new List<(string, string)>();
        private readonly Dictionary<string, PerformanceCounter> counters = new Dictionary<string, PerformanceCounter>();

        public GraphicsUsage()
        {
            try
            {
                using (var factory = new Factory1())
                {
                    for (int i = 0; i < factory.GetAdapterCount(); i++)
                    {
                        using (var adapter = factory.GetAdapter(i))
                        {
                            var desc = adapter.Description;
                            // Counter instances spell the LUID as luid_0x<high>_0x<low>.
                            string luid = $"luid_0x{(uint)(desc.Luid >> 32):X8}_0x{(uint)desc.Luid:X8}";
                            adapters.Add((desc.Description.Trim(), luid));
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        public int GetDisplayCount()
        {
            return adapters.Count;
        }

        public string GetDisplayName(int index)
        {
            return adapters[index].Name;
        }

        /// <summary>
        /// Percent load of the adapter at index, or -1 when it can't be read. Counters of engine
        /// instances that have gone away are dropped; new ones read 0 on their first sample.
        /// </summary>
        public int GetDisplayUsage(int index)
        {
            try
            {
                string luid = adapters[index].Luid;
                string[] instances = new PerformanceCounterCategory("GPU Engine").GetInstanceNames();
                lock (counters)
                {
                    foreach (string gone in counters.Keys.Except(instances).ToList())
                    {
                        counters[gone].Dispose();
                        counters.Remove(gone);
                    }
                    var byEngine = new Dictionary<string, double>();
                    foreach (string instance in instances.Where(i => i.Contains(luid)))
                    {
                        if (!counters.TryGetValue(instance, out PerformanceCounter counter))
                            counters[instance] = counter = new PerformanceCounter("GPU Engine", "Utilization Percentage", instance, true);
                        int engtypeIndex = instance.IndexOf("engtype_", StringComparison.Ordinal);
                        string engine = engtypeIndex < 0 ? "" : instance.Substring(engtypeIndex);
                        byEngine.TryGetValue(engine, out double sum);
                        byEngine[engine] = sum + counter.NextValue();
                    }
                    return (int)Math.Min(100, byEngine.Count == 0 ? 0 : byEngine.Values.Max());
                }
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public void Dispose()
        {
            lock (counters)
            {
                foreach (var counter in counters.Values)
                    counter.Dispose();
                counters.Clear();
            }
        }
    }
}
