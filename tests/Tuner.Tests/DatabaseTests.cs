using System;
using System.Collections.Generic;
using System.Linq;
using Tuner.Utils;
using Xunit;

namespace Tuner.Tests
{
    public class DatabaseTests
    {
        [Theory]
        [InlineData(102, 12)]
        [InlineData(100, 10)]
        [InlineData(5, 3)]
        public void DownSampleKeepsFirstAndLastPointOnceInTimeOrder(int count, int target)
        {
            var start = new DateTime(2025, 1, 8, 0, 0, 0, DateTimeKind.Utc);
            var data = Enumerable.Range(0, count)
                .Select(i => new Measurement { Value = i * 37 % 11, CreatedAt = start.AddMinutes(i) })
                .ToList();
            Measurement first = data[0], last = data[count - 1];

            var sampled = DownSampler.DownSample(data, target);

            Assert.Equal(target, sampled.Count);
            Assert.Equal(target, sampled.Distinct().Count());
            Assert.Same(first, sampled[0]);
            Assert.Same(last, sampled[target - 1]);
            Assert.Equal(sampled.OrderBy(m => m.CreatedAt), sampled);
        }

        [Fact]
        public void EnsureUtcKeepsUtcAndConvertsLocalUnspecifiedAndMinValue()
        {
            var utc = new DateTime(2025, 1, 8, 12, 30, 0, DateTimeKind.Utc);
            Assert.Equal(utc, DateRange.EnsureUtc(utc));

            var unspecified = new DateTime(2025, 1, 8, 14, 30, 0);
            var expected = unspecified - TimeZoneInfo.Local.GetUtcOffset(unspecified);
            foreach (var value in new[] { unspecified, DateTime.SpecifyKind(unspecified, DateTimeKind.Local) })
            {
                var converted = DateRange.EnsureUtc(value);
                Assert.Equal(DateTimeKind.Utc, converted.Kind);
                Assert.Equal(expected, converted);
            }

            Assert.Equal(DateTimeKind.Utc, DateRange.EnsureUtc(DateTime.MinValue).Kind);
        }
    }
}
