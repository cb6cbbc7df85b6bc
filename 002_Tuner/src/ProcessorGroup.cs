using System.Collections.Generic;

namespace Tuner
{
    /// <summary>
    /// One processor group as the service reports it: its id, its affinity mask, one core per set
    /// bit of the mask (numbered from the group's first processor index) and its NUMA nodes.
    /// </summary>
    public class ProcessorGroup
    {
        public int Id { get; }
        public ulong Mask { get; }
        public List<int> Cores { get; } = new List<int>();
        public List<NUMANode> NUMANodes { get; } = new List<NUMANode>();

        public ProcessorGroup(int id, ulong mask, int firstIndex)
        {
            Id = id;
            Mask = mask;
            for (int bit = 0; bit < 64; ++bit)
            {
                if ((mask & (1UL << bit)) != 0)
                {
                    Cores.Add(firstIndex + bit);
                }
            }
        }
    }
}
