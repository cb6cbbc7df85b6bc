using System.Collections.Generic;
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

        private static Dictionary<string, object> Gpu(double total, params (string, double)[] perGpu) =>
            new Dictionary<string, object> { { "TotalGpuUsage", total }, { "GpuSpecificUsage", new List<(string, double)>(perGpu) } };
    }
}
