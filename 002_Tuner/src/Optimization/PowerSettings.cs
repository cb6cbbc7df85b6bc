using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Tuner.Settings;

namespace Tuner.Optimization
{
    /// <summary>
    /// A Windows power plan as listed by PowerSettings.PowerPlans.
    /// </summary>
    public class PowerPlan
    {
        public Guid guid { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// Reads and sets the active Windows power plan through powrprof.
    /// </summary>
    internal class PowerSettings
    {
        private const uint ACCESS_SCHEME = 16;
        private const uint ERROR_SUCCESS = 0;

        [DllImport("powrprof.dll")]
        private static extern uint PowerGetActiveScheme(IntPtr userRootPowerKey, out IntPtr activePolicyGuid);

        [DllImport("powrprof.dll")]
        private static extern uint PowerSetActiveScheme(IntPtr userRootPowerKey, ref Guid schemeGuid);

        [DllImport("powrprof.dll")]
        private static extern uint PowerEnumerate(IntPtr rootPowerKey, IntPtr schemeGuid, IntPtr subGroupOfPowerSettingsGuid,
            uint accessFlags, uint index, ref Guid buffer, ref uint bufferSize);

        [DllImport("powrprof.dll")]
        private static extern uint PowerReadFriendlyName(IntPtr rootPowerKey, ref Guid schemeGuid, IntPtr subGroupOfPowerSettingsGuid,
            IntPtr powerSettingGuid, byte[] buffer, ref uint bufferSize);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        public static PowerSettings Instance { get; } = new PowerSettings();

        private PowerSettings()
        {
        }

        /// <summary>
        /// Guid.Empty when the active plan can't be read.
        /// </summary>
        public Guid GetActivePowerSchemeGuid()
        {
            try
            {
                if (PowerGetActiveScheme(IntPtr.Zero, out IntPtr active) == ERROR_SUCCESS)
                {
                    Guid guid = Marshal.PtrToStructure<Guid>(active);
                    LocalFree(active);
                    return guid;
                }
            }
            catch (Exception)
            { }
            return Guid.Empty;
        }

        public bool SetActivePowerSchemeGuid(Guid scheme)
        {
            try
            {
                return PowerSetActiveScheme(IntPtr.Zero, ref scheme) == ERROR_SUCCESS;
            }
            catch (Exception)
            { }
            return false;
        }

        /// <summary>
        /// The plans installed on this machine, read each time; empty when they can't be read.
        /// </summary>
        public List<PowerPlan> PowerPlans
        {
            get
            {
                List<PowerPlan> plans = new List<PowerPlan>();
                try
                {
                    Guid scheme = Guid.Empty;
                    uint size = (uint)Marshal.SizeOf<Guid>();
                    for (uint i = 0; PowerEnumerate(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, ACCESS_SCHEME, i, ref scheme, ref size) == ERROR_SUCCESS; i++)
                    {
                        plans.Add(new PowerPlan { guid = scheme, name = ReadFriendlyName(scheme) });
                    }
                }
                catch (Exception)
                { }
                return plans;
            }
        }

        private static string ReadFriendlyName(Guid scheme)
        {
            uint size = 0;
            PowerReadFriendlyName(IntPtr.Zero, ref scheme, IntPtr.Zero, IntPtr.Zero, null, ref size);
            byte[] buffer = new byte[size];
            if (PowerReadFriendlyName(IntPtr.Zero, ref scheme, IntPtr.Zero, IntPtr.Zero, buffer, ref size) != ERROR_SUCCESS)
                return scheme.ToString();
            return System.Text.Encoding.Unicode.GetString(buffer).TrimEnd('\0');
        }

        /// <summary>
        /// After an app's profile is saved: when it is the app's active profile and the plan in
        /// force is still the one the profile had before (originalScheme), the profile's new plan
        /// takes over.
        /// </summary>
        public void ApplyProfileSettingsWithOriginalScheme(IMutableProfileDetails profile, Guid originalScheme, IMutableAppDetails app)
        {
            if (ManagedSettings.Instance.PowerOptimization
                && app?.ActiveProfile != null && app.ActiveProfile.Id == profile.Id
                && profile.PowerScheme != Guid.Empty && profile.PowerScheme != originalScheme
                && GetActivePowerSchemeGuid() == originalScheme)
            {
                SetActivePowerSchemeGuid(profile.PowerScheme);
            }
        }
    }
}
