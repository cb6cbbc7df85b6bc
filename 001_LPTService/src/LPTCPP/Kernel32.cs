/*
 * Turns the kernel32 calls into plain int, ulong and bool results: group count and masks, NUMA
 * node masks, the processor package count, and a process's group and affinity. Each per-process
 * method opens its own handle with just the access it needs and closes it in a finally block, so
 * no handle outlives the call. Failures come back as false or 0 rather than as exceptions, and
 * callers check for them.
 */
using System;
using System.Runtime.InteropServices;

namespace LPTCPP
{
    /// <summary>
    /// The Windows calls of the service: processor groups and their masks, NUMA node masks,
    /// processor packages, and a process's group and affinity. Everything else goes through here.
    /// </summary>
    internal static class Kernel32
    {
        private const uint PROCESS_SET_INFORMATION = 0x0200;
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        private const int RelationProcessorPackage = 3;

        /// <summary>
        /// Sequential layout matches the Windows GROUP_AFFINITY: a pointer-sized mask, the group
        /// number and three reserved words.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct GROUP_AFFINITY
        {
            public UIntPtr Mask;
            public ushort Group;
            public ushort Reserved0, Reserved1, Reserved2;
        }

        [DllImport("kernel32.dll")]
        private static extern ushort GetActiveProcessorGroupCount();

        [DllImport("kernel32.dll")]
        private static extern uint GetActiveProcessorCount(ushort groupNumber);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNumaHighestNodeNumber(out uint highestNodeNumber);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNumaNodeProcessorMaskEx(ushort node, out GROUP_AFFINITY processorMask);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetLogicalProcessorInformationEx(int relationshipType, IntPtr buffer, ref uint returnedLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessGroupAffinity(IntPtr process, ref ushort groupCount, [Out] ushort[] groupArray);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessAffinityMask(IntPtr process, out UIntPtr processAffinityMask, out UIntPtr systemAffinityMask);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessAffinityMask(IntPtr process, UIntPtr processAffinityMask);

        public static int GetGroupCount() => GetActiveProcessorGroupCount();

        public static ulong GetGroupMask(int group)
        {
            var count = GetActiveProcessorCount((ushort)group);
            // With 8 active processors this gives (1 << 8) - 1 = 0xFF. At 64 the shift would be
            // taken mod 64 in C#, giving 1 - 1 = 0, so 64 or more maps to all bits set.
            return count >= 64 ? ulong.MaxValue : (1UL << (int)count) - 1;
        }

        public static int GetProcessorPackageCount()
        {
            uint length = 0;
            // Called with no buffer and length 0, this fails but writes the length the package
            // entries need, which sizes the buffer for the second call.
            GetLogicalProcessorInformationEx(RelationProcessorPackage, IntPtr.Zero, ref length);
            var buffer = Marshal.AllocHGlobal((int)length);
            try
            {
                if (!GetLogicalProcessorInformationEx(RelationProcessorPackage, buffer, ref length))
                    return 0;
                // Each entry starts with its relationship and its size.
                var count = 0;
                // Entries vary in size, so the walk moves by the Size field at byte 4 of each
                // entry; two packages give two entries and a count of 2.
                for (uint offset = 0; offset < length; offset += (uint)Marshal.ReadInt32(buffer, (int)offset + 4))
                    count++;
                return count;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// A failed call reports 0, the same as a machine with a single node.
        /// </summary>
        public static int GetHighestNumaNode() => GetNumaHighestNodeNumber(out var node) ? (int)node : 0;

        public static bool GetNumaNodeMask(int node, out int group, out ulong mask)
        {
            // The outs are filled from the struct even when the call fails, so callers must check
            // the returned flag before using them.
            var ok = GetNumaNodeProcessorMaskEx((ushort)node, out var affinity);
            group = affinity.Group;
            mask = affinity.Mask.ToUInt64();
            return ok;
        }

        public static bool GetProcessGroup(int pid, out int group)
        {
            group = 0;
            var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return false;
            try
            {
                // The count is in and out: 64 is the room given, and it comes back as the number
                // of groups written.
                ushort count = 64;
                var groups = new ushort[64];
                if (!GetProcessGroupAffinity(h, ref count, groups)) return false;
                // A process spanning several groups is reported by the first group in the array.
                group = groups[0];
                return true;
            }
            finally
            {
                CloseHandle(h);
            }
        }

        public static bool GetProcessAffinity(int pid, out ulong mask)
        {
            mask = 0;
            var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return false;
            try
            {
                // Only the process mask is kept; the system mask is discarded.
                if (!GetProcessAffinityMask(h, out var processMask, out _)) return false;
                mask = processMask.ToUInt64();
                return true;
            }
            finally
            {
                CloseHandle(h);
            }
        }

        public static bool SetProcessAffinity(int pid, ulong mask)
        {
            // Setting the mask needs set-information access together with a query right, so both
            // are requested.
            var h = OpenProcess(PROCESS_SET_INFORMATION | PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return false;
            try
            {
                return SetProcessAffinityMask(h, new UIntPtr(mask));
            }
            finally
            {
                CloseHandle(h);
            }
        }
    }
}
