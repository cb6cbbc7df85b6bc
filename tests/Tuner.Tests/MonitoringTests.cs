using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tuner.Tests
{
    public class MonitoringTests
    {
        [Fact]
        public void AppMonitoringData_SumsTwoSamplesPastOneHundred_AndClampsEachSample()
        {
            var data = new AppMonitoringData();
            data.UpdateMetrics(60, 70, 80, 90, Gpu(30, ("A", 30)));
            data.UpdateMetrics(60, 130, 40, 10, Gpu(50, ("A", 10)));

            Assert.Equal(2, data.SamplingCount);
            Assert.Equal(60, data.TotalCpuUsage / data.SamplingCount);
            Assert.Equal(85, data.TotalMemUsage / data.SamplingCount);
            Assert.Equal(60, data.TotalStorUsage / data.SamplingCount);
            Assert.Equal(50, data.TotalNetPercentageUsage / data.SamplingCount);
            Assert.Equal(80.0, (double)data.TotalGpuUsage["TotalGpuUsage"]);
            Assert.Equal(new List<(string, double)> { ("A", 40) }, (List<(string Name, double Usage)>)data.TotalGpuUsage["GpuSpecificUsage"]);
        }

        [Fact]
        public void SystemInfo_Initialize_ReportsProgressThenCompletesWithSystemData()
        {
            var listener = new Listener();
            SystemInfo.Initialize(listener);

            Assert.True(listener.Completed.Wait(30000));
            // Progress is posted to the pool, so the last values may land after OnComplete.
            Assert.True(SpinWait.SpinUntil(() => listener.Progress.Count == 7, 5000));
            Assert.Equal(new[] { 12, 24, 36, 48, 60, 72, 100 }, listener.Progress.OrderBy(p => p));
            Assert.NotNull(SystemInfo.Instance.SystemData);
            Assert.NotNull(SystemInfo.Instance.SystemData.Processors);
        }

        private class Listener : SystemInfoListener
        {
            public ConcurrentBag<int> Progress { get; } = new ConcurrentBag<int>();
            public ManualResetEventSlim Completed { get; } = new ManualResetEventSlim();
            public void OnProgress(int value) => Progress.Add(value);
            public void OnComplete() => Completed.Set();
        }

        private static Dictionary<string, object> Gpu(double total, params (string, double)[] perGpu) =>
            new Dictionary<string, object> { { "TotalGpuUsage", total }, { "GpuSpecificUsage", new List<(string, double)>(perGpu) } };
    }
}
