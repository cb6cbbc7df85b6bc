/*
 * Serves each ILPTFunctions call by forwarding it to the ProcessOptimizer from GetInstance, either
 * to the optimizer itself or to its BIOS settings. Lookups for a group or NUMA node that does not
 * exist return 0 or an empty array rather than throwing.
 */
using System.Linq;

namespace LPTService
{
    /// <summary>
    /// The service's operations, as the Tuner calls them; each goes to the process optimizer.
    /// </summary>
    public class LPTFunctions : ILPTFunctions
    {
        private static ProcessOptimizer Optimizer => ProcessOptimizer.GetInstance();

        public bool SetNUMA(bool enabled) => Optimizer.BIOS.SetNUMA(enabled);
        public bool SetHT(bool enabled) => Optimizer.BIOS.SetHT(enabled);

        public bool IsNumaAvailable() => Optimizer.BIOS.IsNumaAvailable();
        public bool IsHTAvailable() => Optimizer.BIOS.IsHTAvailable();

        public bool IsNumaEnabled() => Optimizer.BIOS.IsNumaEnabled();
        public bool IsHTEnabled() => Optimizer.BIOS.IsHTEnabled();
        public bool IsRebootNeeded() => Optimizer.BIOS.IsRebootNeeded();

        /// <summary>
        /// The group argument is not passed on; the optimizer gets only the process id, the two
        /// masks and the priority level.
        /// </summary>
        public bool OptimizeApplication(int group, int procId, ulong tAff, ulong oAff, int plevel) =>
            Optimizer.OptimizeApplication(procId, tAff, oAff, plevel);

        public void StopOptimization() => Optimizer.Stop();
        /// <summary>
        /// Always true, so any answer at all shows the service can be reached.
        /// </summary>
        public bool ServiceAvailable() => true;

        public int GetLogicalProcessorCount() => Optimizer.ProcessorCount;
        public int GetProcessorGroupCount() => Optimizer.ProcessorGroupCount;
        public int GetCPUCount() => Optimizer.CPUCount;

        /// <summary>
        /// An unknown group id yields mask 0.
        /// </summary>
        public ulong GetGroupMask(int index) => Optimizer.ProcGroups.FirstOrDefault(g => g.Id == index)?.Mask ?? 0;

        /// <summary>
        /// NumaNodes is sorted, so node numbers come back in ascending order; an unknown group
        /// yields an empty array.
        /// </summary>
        public uint[] GetNUMANodes(int groupId) =>
            Optimizer.ProcGroups.FirstOrDefault(g => g.Id == groupId)?.NumaNodes.Keys.ToArray() ?? new uint[0];

        public ulong GetNUMAMask(int groupId, int nodeId)
        {
            var group = Optimizer.ProcGroups.FirstOrDefault(g => g.Id == groupId);
            // Returns 0 when either the group or the node is unknown; a negative nodeId becomes a
            // large uint that matches no node.
            return group != null && group.NumaNodes.TryGetValue((uint)nodeId, out var mask) ? mask : 0;
        }

        public void SetPriorityEnabled(bool enabled) => Optimizer.SetPriorityEnabled(enabled);
        public void SetAffinityEnabled(bool enabled) => Optimizer.AffinityEnabled = enabled;
        public void RestoreGroupAffinity(int groupId) => Optimizer.RestoreGroupAffinity(groupId);
    }
}
