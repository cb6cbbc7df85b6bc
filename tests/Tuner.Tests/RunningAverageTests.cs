/*
 * Checks RunningAverage over a three-sample window, and again after Clear.
 */
using Xunit;

namespace Tuner.Tests
{
    public class RunningAverageTests
    {
        [Fact]
        public void AveragesOverSamplesSoFarThenOverTheWindow_AndClearDropsThem()
        {
            var avg = new RunningAverage(3);
            Assert.Equal(2.0, avg.Add(2));
            Assert.Equal(3.0, avg.Add(4));
            Assert.Equal(4.0, avg.Add(6));
            Assert.True(avg.IsFull);
            // With the window full, 2 drops out, so the average is (4 + 6 + 8) / 3 = 6.
            Assert.Equal(6.0, avg.Add(8));

            avg.Clear();
            Assert.False(avg.IsFull);
            Assert.Equal(0.0, avg.Average);
            Assert.Equal(10.0, avg.Add(10));
        }
    }
}
