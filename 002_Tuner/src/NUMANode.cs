namespace Tuner
{
    /// <summary>
    /// One NUMA node of a processor group: its id, its mask within the group and the index of the
    /// group's first processor.
    /// </summary>
    public class NUMANode
    {
        public int Id { get; }
        public ulong Mask { get; }
        public int FirstIndex { get; }

        public NUMANode(int id, ulong mask, int firstIndex)
        {
            Id = id;
            Mask = mask;
            FirstIndex = firstIndex;
        }
    }
}
