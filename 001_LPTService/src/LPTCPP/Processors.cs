using System.Collections.Generic;
using System.Linq;

namespace LPTCPP
{
    /// <summary>
    /// A processor group: its id, its mask, and the masks of its NUMA nodes by node number.
    /// </summary>
    internal class GroupInfo
    {
        public int Id { get; }
        public ulong Mask { get; }
        public SortedDictionary<uint, ulong> NumaNodes { get; } = new SortedDictionary<uint, ulong>();

        public GroupInfo(int id, ulong mask)
        {
            Id = id;
            Mask = mask;
        }
    }

    /// <summary>
    /// The machine's processor topology, read once.
    /// </summary>
    internal class Processors
    {
        private readonly List<GroupInfo> _groups = new List<GroupInfo>();
        private readonly int _packages;

        public Processors()
        {
            for (var g = 0; g < Kernel32.GetGroupCount(); g++)
                _groups.Add(new GroupInfo(g, Kernel32.GetGroupMask(g)));
            for (var node = 0; node <= Kernel32.GetHighestNumaNode(); node++)
            {
                if (Kernel32.GetNumaNodeMask(node, out var group, out var mask) && mask != 0 && group < _groups.Count)
                    _groups[group].NumaNodes[(uint)node] = mask;
            }
            _packages = Kernel32.GetProcessorPackageCount();
        }

        public List<GroupInfo> GetGroups() => _groups;

        public int GetLogicalCoreCount() => _groups.Sum(g => CountBits(g.Mask));

        public int GetCPUCount() => _packages;

        private static int CountBits(ulong mask)
        {
            var n = 0;
            for (; mask != 0; mask &= mask - 1) n++;
            return n;
        }
    }

    internal static class PlanBuilder
    {
        /// <summary>
        /// One plan per processor group, keyed by group id.
        /// </summary>
        public static Dictionary<int, Plan> CreatePlan(Processors processors) =>
            processors.GetGroups().ToDictionary(g => g.Id, g => new Plan());
    }
}
