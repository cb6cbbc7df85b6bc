/*
 * Exercises the monitoring side of the Tuner. AppMonitoringData accumulates per-sample CPU,
 * memory, storage, network and GPU figures, and AppUsage samples live processes and turns them
 * into per-app average dictionaries. GPUSpecificUsage parses GPU counter instance names, and
 * SystemInfo reports its loading progress to a listener. GPU figures travel as a dictionary
 * holding a TotalGpuUsage double and a GpuSpecificUsage list of name/usage tuples, and the Gpu
 * helper builds that shape for the data-level tests.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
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
            // The second sample gives memory 130, which is clamped to 100, so the memory total is
            // 70 + 100 = 170 and averages 85. CPU totals 120 and averages 60, storage totals 120
            // and averages 60, and network totals 100 and averages 50.
            data.UpdateMetrics(60, 130, 40, 10, Gpu(50, ("A", 10)));

            Assert.Equal(2, data.SamplingCount);
            Assert.Equal(60, data.TotalCpuUsage / data.SamplingCount);
            Assert.Equal(85, data.TotalMemUsage / data.SamplingCount);
            Assert.Equal(60, data.TotalStorUsage / data.SamplingCount);
            Assert.Equal(50, data.TotalNetPercentageUsage / data.SamplingCount);
            // GPU figures are kept as running sums, not averages: the total is 30 + 50 = 80, and
            // card A, with one entry per card name, is 30 + 10 = 40.
            Assert.Equal(80.0, (double)data.TotalGpuUsage["TotalGpuUsage"]);
            Assert.Equal(new List<(string, double)> { ("A", 40) }, (List<(string Name, double Usage)>)data.TotalGpuUsage["GpuSpecificUsage"]);
        }

        [Fact]
        public void AppMonitoringData_UpdateMetrics_LeavesTheAverageCardListAlone()
        {
            var data = new AppMonitoringData();
            data.UpdateMetrics(10, 10, 10, 10, Gpu(30, ("A", 30)));

            // UpdateMetrics adds only into TotalGpuUsage; the per-card list in GPUAvg stays as
            // constructed, which is empty here.
            Assert.Empty((List<(string Name, double Usage)>)data.GPUAvg["GpuSpecificUsage"]);
        }

        [Fact]
        public void AppMonitoringData_FromAverages_SumsSamples()
        {
            // The averages constructor starts the count at zero and keeps its GPU value out of
            // TotalGpuUsage, so after one sample the total is 30, not 35.
            var data = new AppMonitoringData(10, 20, 30, 40, Gpu(5));
            data.UpdateMetrics(10, 10, 10, 10, Gpu(30, ("A", 30)));

            Assert.Equal(1, data.SamplingCount);
            Assert.Equal(30.0, (double)data.TotalGpuUsage["TotalGpuUsage"]);
        }

        [Fact]
        public async Task AppUsage_SamplesThisProcess_AndAveragesInTheShapeCommitAppUsageReads()
        {
            using var usage = new AppUsage();
            await usage.SampleAppAsync("Tests", new[] { Process.GetCurrentProcess() });

            // CPU and memory must be above zero for a live process, while storage and network are
            // allowed to read zero.
            var averages = usage.CalculateHourlyAverage()["Tests"];
            Assert.InRange((double)averages["AverageCpuUsage"], double.Epsilon, 100);
            Assert.InRange((double)averages["AverageMemUsage"], double.Epsilon, 100);
            Assert.InRange((double)averages["AverageStorUsage"], 0, 100);
            Assert.InRange((double)averages["AverageNetUsage"], 0, 100);
            var gpu = (Dictionary<string, object>)averages["AverageGpuUsage"];
            Assert.IsType<double>(gpu["TotalGpuUsage"]);
            Assert.IsType<List<(string, double)>>(gpu["GpuSpecificUsage"]);

            // ResetStats drops every sampled app, so the hourly average dictionary comes back
            // empty.
            usage.ResetStats();
            Assert.Empty(usage.CalculateHourlyAverage());
        }

        [Fact]
        public void GPUSpecificUsage_TakesTheLuidFromACounterInstanceName()
        {
            // The id runs from luid_ through the phys_ index, and ExtractLuidPart returns its
            // second hex part; a name with no luid, such as _Total, yields Not Found.
            string id = GPUSpecificUsage.ExtractGpuId("pid_1234_luid_0x00000000_0x0000D1A6_phys_0_eng_0_engtype_3D");
            Assert.Equal("luid_0x00000000_0x0000D1A6_phys_0", id);
            Assert.Equal("0x0000D1A6", GPUSpecificUsage.ExtractLuidPart(id));
            Assert.Equal("Not Found", GPUSpecificUsage.ExtractLuidPart(GPUSpecificUsage.ExtractGpuId("_Total")));
        }

        [Fact]
        public void SystemInfo_Initialize_ReportsProgressThenCompletesWithSystemData()
        {
            var listener = new Listener();
            SystemInfo.Initialize(listener);

            // The test waits up to 30 seconds for OnComplete before it checks the progress values.
            Assert.True(listener.Completed.Wait(30000));
            // Progress is posted to the pool, so the last values may land after OnComplete.
            Assert.True(SpinWait.SpinUntil(() => listener.Progress.Count == 7, 5000));
            // Six steps of 12 each, then 100 at the end; they are sorted first because the bag
            // keeps no order.
            Assert.Equal(new[] { 12, 24, 36, 48, 60, 72, 100 }, listener.Progress.OrderBy(p => p));
            Assert.NotNull(SystemInfo.Instance.SystemData);
            Assert.NotNull(SystemInfo.Instance.SystemData.Processors);
        }

        /// <summary>
        /// Callbacks can arrive on pool threads, hence a concurrent bag for progress and an event
        /// that the test thread can block on.
        /// </summary>
        private class Listener : SystemInfoListener
        {
            public ConcurrentBag<int> Progress { get; } = new ConcurrentBag<int>();
            public ManualResetEventSlim Completed { get; } = new ManualResetEventSlim();
            public void OnProgress(int value) => Progress.Add(value);
            public void OnComplete() => Completed.Set();
        }

        /// <summary>
        /// Builds the GPU dictionary shape with a total and a per-card list, which is empty when no
        /// cards are passed.
        /// </summary>
        private static Dictionary<string, object> Gpu(double total, params (string, double)[] perGpu) =>
            new Dictionary<string, object> { { "TotalGpuUsage", total }, { "GpuSpecificUsage", new List<(string, double)>(perGpu) } };
    }
}
