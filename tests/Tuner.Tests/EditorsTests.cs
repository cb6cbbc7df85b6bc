using System.Collections.ObjectModel;
using System.Linq;
using Tuner.Controls;
using Xunit;

namespace Tuner.Tests
{
    public class EditorsTests
    {
        [Fact]
        public void AffinityCores_OnePerGroupBit_OnWhereTheAppMaskHasIt_AndBackToTheMask()
        {
            var cores = new ObservableCollection<AffinityCore>();
            AffinityUtility.RefreshCores(cores, 0b1011_0000UL, 0b0010_0000UL);
            Assert.Equal(new[] { 4, 5, 7 }, cores.Select(c => c.BitIndex));
            Assert.Equal(new[] { false, true, false }, cores.Select(c => c.On));

            // A core that stands for the same bit is kept; the others are replaced or dropped.
            var kept = cores[0];
            AffinityUtility.RefreshCores(cores, 0b0011_0000UL, ulong.MaxValue);
            Assert.Same(kept, cores[0]);
            Assert.Equal(new[] { "4", "5" }, cores.Select(c => c.Id));

            cores[0].On = false;
            Assert.Equal(0b0010_0000UL, AffinityUtility.GetMask(cores));

            // The highest bit of a full 64-processor group.
            AffinityUtility.RefreshCores(cores, ulong.MaxValue, 1UL << 63);
            Assert.Equal(64, cores.Count);
            Assert.Equal(1UL << 63, AffinityUtility.GetMask(cores));
        }
    }
}
