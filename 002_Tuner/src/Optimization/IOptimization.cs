using Tuner.Settings;

namespace Tuner.Optimization
{
    internal interface IOptimization
    {
        // Function to use a profile on a process
        void Apply(AppDetails settings, MonitoredProcess process);
        /// <summary>
        /// Applies settings that do not depend on a single process.
        /// </summary>
        void ApplyGlobalSettings();
    }
}
