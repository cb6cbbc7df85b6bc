namespace Tuner
{
    /// <summary>
    /// A network adapter PerfMonitor can watch: its description, its connection id (the value
    /// the MonNetAdapter setting holds) and whether IP is enabled on it.
    /// </summary>
    public class NetAdapterInfo
    {
        public NetAdapterInfo(string name, string connId, bool hasIP)
        {
            Name = name;
            ConnId = connId;
            HasIP = hasIP;
        }

        public string Name { get; }
        public string ConnId { get; }
        public bool HasIP { get; }
    }
}
