// Stand-in for the machine's firmware (BIOS setup), a device the service can't reach here. It holds the
// Hyper-Threading and NUMA settings: whether each is offered, the value in effect since boot, and the
// value stored for the next boot.
namespace LPTCPP
{
    internal class Firmware
    {
        public bool HTAvailable { get; } = true;
        public bool NumaAvailable { get; } = true;

        public bool HTEnabled { get; } = true;
        public bool NumaEnabled { get; } = true;

        public bool HTNextBoot { get; set; } = true;
        public bool NumaNextBoot { get; set; } = true;
    }
}
