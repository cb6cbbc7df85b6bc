/*
 * Reads system memory figures through psapi's GetPerformanceInfo and reduces them to the fraction
 * of physical memory still available. A failed call throws a Win32Exception carrying the last
 * Win32 error.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Tuner
{
    /// <summary>
    /// Physical memory status from the Windows performance information (psapi).
    /// </summary>
    static class PerformanceInfo
    {
        /// <summary>
        /// The field order and widths must match the native structure, and the nuint fields change
        /// size with pointer width.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PERFORMANCE_INFORMATION
        {
            public int cb;
            public nuint CommitTotal;
            public nuint CommitLimit;
            public nuint CommitPeak;
            public nuint PhysicalTotal;
            public nuint PhysicalAvailable;
            public nuint SystemCache;
            public nuint KernelTotal;
            public nuint KernelPaged;
            public nuint KernelNonpaged;
            public nuint PageSize;
            public int HandleCount;
            public int ProcessCount;
            public int ThreadCount;
        }

        [DllImport("psapi.dll", SetLastError = true)]
        private static extern bool GetPerformanceInfo(out PERFORMANCE_INFORMATION info, int size);

        /// <summary>
        /// The share of physical memory available, from 0 to 1.
        /// </summary>
        public static double GetPercentAvailable()
        {
            // Marshal.SizeOf gives the native size for this process's bitness, and the API needs
            // it to accept the buffer.
            int size = Marshal.SizeOf<PERFORMANCE_INFORMATION>();
            if (!GetPerformanceInfo(out PERFORMANCE_INFORMATION info, size))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // Both counts are in pages, so the units cancel: 2,000,000 pages available of
            // 8,000,000 gives 0.25.
            return (double)info.PhysicalAvailable / info.PhysicalTotal;
        }
    }
}
