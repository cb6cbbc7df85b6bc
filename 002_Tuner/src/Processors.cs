/*
 * Reads the processor layout from the service client: CPU and logical core counts, then, for each
 * processor group, its mask and the masks of its NUMA nodes. The result is a list of
 * ProcessorGroup objects, each holding its NUMANode entries. A running index gives each group the
 * global position of its first processor. Failures are logged instead of thrown, which leaves zero
 * counts and any groups built before the failure.
 */
using System;
using System.Collections.Generic;

namespace Tuner
{
    public class Processors
    {
        public int CPUCount { get; }
        public int LogicalCoreCount { get; }
        public List<ProcessorGroup> ProcessorGroups = new List<ProcessorGroup>();

        public Processors(LPTServiceRef.ILPTFunctions client)
        {
            try
            {
                if (client != null)
                {
                    CPUCount = client.GetCPUCount();
                    LogicalCoreCount = client.GetLogicalProcessorCount();

                    int totalProcGroup = client.GetProcessorGroupCount();
                    // Running offset of each group's first processor: after a group it grows by
                    // that group's core count, so two groups of 4 cores start at 0 and 4.
                    int processorIndex = 0;
                    for (UInt16 groupIndex = 0; groupIndex < totalProcGroup; ++groupIndex)
                    {
                        UInt64 mask = client.GetGroupMask(groupIndex);
                        ProcessorGroup procGroup = new ProcessorGroup(groupIndex, mask, processorIndex);
                        ProcessorGroups.Add(procGroup);

                        UInt32[] numaNodes = client.GetNUMANodes(groupIndex);
                        foreach(UInt32 node in numaNodes)
                        {
                            UInt64 numaMask = client.GetNUMAMask(groupIndex, (int)node);
                            // Each NUMA node receives its group's starting index, not an offset
                            // within the group.
                            NUMANode numa = new NUMANode((int)node, numaMask, processorIndex);
                            procGroup.NUMANodes.Add(numa);
                        }
                        processorIndex += procGroup.Cores.Count;
                    }
                }
                else
                {
                    Log.Instance.Error("Error reading processor information.  Unable to contact LPT Service.");

                }
            }
            catch (Exception e)
            {
                // An exception partway through leaves the groups already added in the list and the
                // counts already read.
                Log.Instance.Error("Error reading processor information.", e);
            }
        }
    }
}
