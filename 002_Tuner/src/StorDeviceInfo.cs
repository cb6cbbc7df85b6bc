namespace Tuner
{
    /// <summary>
    /// A physical disk PerfMonitor can watch: its model name and disk index, and once matched,
    /// its PhysicalDisk counter instance and the partitions that instance lists.
    /// </summary>
    public class StorDeviceInfo
    {
        public StorDeviceInfo(string name, int index)
        {
            Name = name;
            Index = index;
        }

        public string Name { get; }
        public int Index { get; }
        public string CounterId { get; set; }
        public string Partitions { get; set; }
    }
}
