using System;
using System.IO;
using Microsoft.Win32;

namespace Tuner
{
    /// <summary>
    /// The user's options, kept in Properties.Settings. A value of the same name under the policy
    /// key HKLM\POL_ROOT overrides the user's value, and HasPolicyX says that it is there. Where
    /// the registry can't be read there is no policy.
    /// </summary>
    public sealed class ManagedSettings
    {
        public const string POL_ROOT = @"SOFTWARE\Policies\Evritra\PerformanceTuner";

        /// <summary>
        /// The profile file that ships with the Tuner.
        /// </summary>
        public const string DEFAULT_PROFILES = "DefaultProfiles.lpp";

        public static ManagedSettings Instance { get; } = new ManagedSettings();

        private ManagedSettings()
        {
        }

        private static object GetPolicy(string name)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(POL_ROOT))
                {
                    return key?.GetValue(name);
                }
            }
            catch (Exception)
            { }
            return null;
        }

        private static bool HasPolicy(string name) => GetPolicy(name) != null;

        private static int GetInt(string name, int userValue)
        {
            object policy = GetPolicy(name);
            return policy != null ? Convert.ToInt32(policy) : userValue;
        }

        private static bool GetBool(string name, bool userValue) => GetInt(name, userValue ? 1 : 0) != 0;

        private static void Save()
        {
            Properties.Settings.Default.Save();
        }

        public bool ActiveOptimization
        {
            get => GetBool(nameof(ActiveOptimization), Properties.Settings.Default.ActiveOptimization);
            set { Properties.Settings.Default.ActiveOptimization = value; Save(); }
        }
        public bool HasPolicyActiveOptimization => HasPolicy(nameof(ActiveOptimization));

        public bool VisualOptimization
        {
            get => GetBool(nameof(VisualOptimization), Properties.Settings.Default.VisualOptimization);
            set { Properties.Settings.Default.VisualOptimization = value; Save(); }
        }
        public bool HasPolicyVisualOptimization => HasPolicy(nameof(VisualOptimization));

        public bool GraphicsOptimization
        {
            get => GetBool(nameof(GraphicsOptimization), Properties.Settings.Default.GraphicsOptimization);
            set { Properties.Settings.Default.GraphicsOptimization = value; Save(); }
        }
        public bool HasPolicyGraphicsOptimization => HasPolicy(nameof(GraphicsOptimization));

        public bool BIOSOptimization
        {
            get => GetBool(nameof(BIOSOptimization), Properties.Settings.Default.BIOSOptimization);
            set { Properties.Settings.Default.BIOSOptimization = value; Save(); }
        }
        public bool HasPolicyBIOSOptimization => HasPolicy(nameof(BIOSOptimization));

        public bool PowerOptimization
        {
            get => GetBool(nameof(PowerOptimization), Properties.Settings.Default.PowerOptimization);
            set { Properties.Settings.Default.PowerOptimization = value; Save(); }
        }
        public bool HasPolicyPowerOptimization => HasPolicy(nameof(PowerOptimization));

        public bool AffinityOptimization
        {
            get => GetBool(nameof(AffinityOptimization), Properties.Settings.Default.AffinityOptimization);
            set { Properties.Settings.Default.AffinityOptimization = value; Save(); }
        }
        public bool HasPolicyAffinityOptimization => HasPolicy(nameof(AffinityOptimization));

        public bool PriorityOptimization
        {
            get => GetBool(nameof(PriorityOptimization), Properties.Settings.Default.PriorityOptimization);
            set { Properties.Settings.Default.PriorityOptimization = value; Save(); }
        }
        public bool HasPolicyPriorityOptimization => HasPolicy(nameof(PriorityOptimization));

        public bool OptimizeForeground
        {
            get => GetBool(nameof(OptimizeForeground), Properties.Settings.Default.OptimizeForeground);
            set { Properties.Settings.Default.OptimizeForeground = value; Save(); }
        }
        public bool HasPolicyOptimizeForeground => HasPolicy(nameof(OptimizeForeground));

        public bool RunAtStartup
        {
            get => GetBool(nameof(RunAtStartup), Properties.Settings.Default.RunAtStartup);
            set { Properties.Settings.Default.RunAtStartup = value; Save(); }
        }
        public bool HasPolicyRunAtStartup => HasPolicy(nameof(RunAtStartup));

        /// <summary>
        /// Days between checks for a new Tuner version; 0 is never.
        /// </summary>
        public int UpdateCheck
        {
            get => GetInt(nameof(UpdateCheck), Properties.Settings.Default.UpdateCheck);
            set { Properties.Settings.Default.UpdateCheck = value; Save(); }
        }
        public bool HasPolicyUpdateCheck => HasPolicy(nameof(UpdateCheck));

        /// <summary>
        /// Days between checks for new profiles; 0 is never.
        /// </summary>
        public int UpdateProfiles
        {
            get => GetInt(nameof(UpdateProfiles), Properties.Settings.Default.UpdateProfiles);
            set { Properties.Settings.Default.UpdateProfiles = value; Save(); }
        }
        public bool HasPolicyUpdateProfiles => HasPolicy(nameof(UpdateProfiles));

        /// <summary>
        /// 1 dark, 2 light, anything else follows Windows.
        /// </summary>
        public int ThemeColor
        {
            get => GetInt(nameof(ThemeColor), Properties.Settings.Default.ThemeColor);
            set { Properties.Settings.Default.ThemeColor = value; Save(); }
        }

        public bool CanUserEditOptions => GetBool(nameof(CanUserEditOptions), true);

        public bool CanUserEditSettings => GetBool(nameof(CanUserEditSettings), true);

        public string ProfileLocation => GetPolicy(nameof(ProfileLocation)) as string ?? Path.Combine(AppContext.BaseDirectory, DEFAULT_PROFILES);

        public bool HasPolicyProfileLocation => HasPolicy(nameof(ProfileLocation));
    }
}
