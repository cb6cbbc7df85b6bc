// Stand-in, for builds on Linux, for the service's one class of Windows kernel32 calls
// (001_LPTService/src/LPTCPP/Kernel32.cs). Linux has no processor groups: all processors form group 0.
// Masks come from /proc/cpuinfo and /sys/devices/system/node, and a process's affinity is read and set
// with libc sched_getaffinity/sched_setaffinity on each of its threads, as Windows does for a process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace LPTCPP
{
    internal static class Kernel32
    {
        // A cpu_set_t of 1024 processors; only the first 64 (one group) are used.
        private const int SetWords = 16;

        [DllImport("libc", SetLastError = true)]
        private static extern int sched_getaffinity(int pid, IntPtr size, [Out] ulong[] mask);

        [DllImport("libc", SetLastError = true)]
        private static extern int sched_setaffinity(int pid, IntPtr size, ulong[] mask);

        private static IEnumerable<int> CpuInfoValues(string key) =>
            File.ReadAllLines("/proc/cpuinfo")
                .Where(l => l.Split(':')[0].Trim() == key)
                .Select(l => int.Parse(l.Split(':')[1].Trim()));

        private static ulong ListToMask(string list)
        {
            ulong mask = 0;
            foreach (var range in list.Trim().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var ends = range.Split('-').Select(int.Parse).ToArray();
                for (var cpu = ends[0]; cpu <= ends[ends.Length - 1] && cpu < 64; cpu++)
                    mask |= 1UL << cpu;
            }
            return mask;
        }

        public static int GetGroupCount() => 1;

        public static ulong GetGroupMask(int group) =>
            group == 0 ? CpuInfoValues("processor").Where(c => c < 64).Aggregate(0UL, (m, c) => m | 1UL << c) : 0;

        public static int GetProcessorPackageCount() => Math.Max(1, CpuInfoValues("physical id").Distinct().Count());

        public static int GetHighestNumaNode() =>
            Directory.Exists("/sys/devices/system/node")
                ? Directory.GetDirectories("/sys/devices/system/node", "node*").Select(d => int.Parse(Path.GetFileName(d).Substring(4))).DefaultIfEmpty(0).Max()
                : 0;

        public static bool GetNumaNodeMask(int node, out int group, out ulong mask)
        {
            group = 0;
            var cpulist = $"/sys/devices/system/node/node{node}/cpulist";
            // Without NUMA support in the kernel, node 0 holds every processor.
            mask = File.Exists(cpulist) ? ListToMask(File.ReadAllText(cpulist)) : node == 0 ? GetGroupMask(0) : 0;
            return mask != 0;
        }

        public static bool GetProcessGroup(int pid, out int group)
        {
            group = 0;
            return Directory.Exists($"/proc/{pid}");
        }

        public static bool GetProcessAffinity(int pid, out ulong mask)
        {
            var set = new ulong[SetWords];
            var ok = sched_getaffinity(pid, (IntPtr)(SetWords * 8), set) == 0;
            mask = set[0];
            return ok;
        }

        public static bool SetProcessAffinity(int pid, ulong mask)
        {
            var set = new ulong[SetWords];
            set[0] = mask;
            var ok = false;
            try
            {
                foreach (var task in Directory.GetDirectories($"/proc/{pid}/task"))
                    ok |= sched_setaffinity(int.Parse(Path.GetFileName(task)), (IntPtr)(SetWords * 8), set) == 0;
            }
            catch (IOException)
            {
            }
            return ok;
        }
    }
}
