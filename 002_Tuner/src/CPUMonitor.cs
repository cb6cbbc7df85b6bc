namespace Tuner
{
    /// <summary>
    /// Held by PerfMonitor; the processor readings themselves are taken in PerfMonitor.
    /// </summary>
    class CPUMonitor
    {
    }
}
