namespace Tuner
{
    /// <summary>
    /// A graphics adapter PerfMonitor can watch; Id is its index in TunerHelper.GraphicsUsage.
    /// </summary>
    public class GPUAdapterInfo
    {
        public GPUAdapterInfo(string name, int id)
        {
            Name = name;
            Id = id;
        }

        public string Name { get; }
        public int Id { get; }
    }
}
