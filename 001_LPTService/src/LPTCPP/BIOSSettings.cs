namespace LPTCPP
{
    /// <summary>
    /// Hyper-Threading and NUMA in the firmware: whether each is available, its state since boot, and
    /// the changes that wait for a reboot.
    /// </summary>
    internal class BIOSSettings
    {
        private readonly Firmware _firmware = new Firmware();

        public string Owner { get; }

        public BIOSSettings(string owner)
        {
            Owner = owner;
        }

        public bool IsHTAvailable() => _firmware.HTAvailable;
        public bool IsNumaAvailable() => _firmware.NumaAvailable;

        public bool IsHTEnabled() => _firmware.HTEnabled;
        public bool IsNumaEnabled() => _firmware.NumaEnabled;

        public bool SetHT(bool enabled)
        {
            if (!_firmware.HTAvailable) return false;
            _firmware.HTNextBoot = enabled;
            return true;
        }

        public bool SetNUMA(bool enabled)
        {
            if (!_firmware.NumaAvailable) return false;
            _firmware.NumaNextBoot = enabled;
            return true;
        }

        public bool IsRebootNeeded() =>
            _firmware.HTNextBoot != _firmware.HTEnabled || _firmware.NumaNextBoot != _firmware.NumaEnabled;
    }
}
