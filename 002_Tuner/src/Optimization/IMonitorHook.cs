/*
 * Declares one callback that passes implementers a MonitoredProcess when monitoring is done.
 */
namespace Tuner.Optimization
{
    interface IMonitorHook
    {
        void MonitorDone(MonitoredProcess suggestedForeground);
    }
}
