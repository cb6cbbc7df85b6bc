/*
 * Keeps the Tuner's per-user options as typed properties over ApplicationSettingsBase. Each getter
 * reads the base indexer under the property's own name and casts the result, and each setter
 * writes that same key. A user who has no stored value gets the DefaultSettingValue attribute's
 * text, converted to the property's type. All access goes through the single Default instance, and
 * changes stay in memory until Save on the base class is called. The frequency settings are
 * milliseconds and the spans are seconds; together they give the number of samples in a window.
 */
namespace Tuner.Properties
{
    /// <summary>
    /// The Tuner's user settings, stored per user by the default settings provider. Default is
    /// the one synchronized instance; PropertyChanged fires on every set.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Created once, when the class is first touched. Synchronized wraps the new instance so
        /// that reads and writes from several threads take the base class's lock, rather than
        /// racing on the shared value collection.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        /// <summary>
        /// Every caller gets the same wrapper, so a value set through Default is visible to all
        /// other users of Default at once. A separately constructed Settings loads its own copy of
        /// the values.
        /// </summary>
        public static Settings Default
        {
            get
            {
                // Returns the field as it is. No lazy creation happens here, because the static
                // initializer has already built the instance.
                return defaultInstance;
            }
        }

        /// <summary>
        /// A boolean stored per user. With nothing stored, it reads true, because the attribute's
        /// text "True" is converted to bool.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UpgradeFlag
        {
            // The key string must match the property name exactly. ApplicationSettingsBase looks
            // the setting up by that name, and a mismatch throws SettingsPropertyNotFoundException
            // rather than falling back to the default.
            get { return ((bool)(this["UpgradeFlag"])); }
            // Writing through the indexer only updates the in-memory value and marks it changed.
            // Nothing reaches the user's settings file until Save is called on the instance.
            set { this["UpgradeFlag"] = value; }
        }

        /// <summary>
        /// Address of the LPTService endpoint (BasicHttpBinding).
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost:8733/LPTService")]
        public string LPTServiceAddress
        {
            // The stored string is returned as it is, with no parsing or validation in this class.
            get { return ((string)(this["LPTServiceAddress"])); }
            set { this["LPTServiceAddress"] = value; }
        }

        /// <summary>
        /// A boolean that is on by default, like ShowMonitorStatus below. Both are plain flags with
        /// no other logic in this class.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool EnableAlerts
        {
            get { return ((bool)(this["EnableAlerts"])); }
            set { this["EnableAlerts"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ShowMonitorStatus
        {
            get { return ((bool)(this["ShowMonitorStatus"])); }
            set { this["ShowMonitorStatus"] = value; }
        }

        /// <summary>
        /// Milliseconds between monitor samples; every window size is a span in seconds times 1000 over this.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1000")]
        public int PerfUpdFreq
        {
            // With the defaults, a 60 second span at 1000 ms per sample gives 60 * 1000 / 1000 =
            // 60 samples per window. Halving this to 500 doubles every window to 120 samples.
            get { return ((int)(this["PerfUpdFreq"])); }
            // Any value that is set divides every window calculation, so only positive values fit
            // that formula. Nothing in this setter checks the range.
            set { this["PerfUpdFreq"] = value; }
        }

        /// <summary>
        /// Milliseconds between system measurements handed on for logging.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5000")]
        public int PerfCommitFreq
        {
            // At the defaults, one measurement is handed on for every five samples, since 5000 /
            // 1000 = 5.
            get { return ((int)(this["PerfCommitFreq"])); }
            set { this["PerfCommitFreq"] = value; }
        }

        /// <summary>
        /// Milliseconds between application usage samples.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5000")]
        public int PerfAppUpdFreq
        {
            // At the default of 5000 ms, an application is sampled five times less often than the
            // system monitor samples at 1000 ms.
            get { return ((int)(this["PerfAppUpdFreq"])); }
            set { this["PerfAppUpdFreq"] = value; }
        }

        /// <summary>
        /// Milliseconds between application usage commits.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60000")]
        public int PerfAppCommitFreq
        {
            // At the defaults, one application usage commit covers 60000 / 5000 = 12 application
            // samples.
            get { return ((int)(this["PerfAppCommitFreq"])); }
            set { this["PerfAppCommitFreq"] = value; }
        }

        /// <summary>
        /// Milliseconds between database saves.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30000")]
        public int DBSaveFreq
        {
            // The default of 30000 ms is thirty seconds between saves.
            get { return ((int)(this["DBSaveFreq"])); }
            set { this["DBSaveFreq"] = value; }
        }

        /// <summary>
        /// Points kept when a chart's measurements are down-sampled; parsed as an int.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("500")]
        public string DownSampleCount
        {
            // Stored as text, so the setting itself can hold any string. Only a caller that parses
            // it turns it into the default count of 500 points.
            get { return ((string)(this["DownSampleCount"])); }
            set { this["DownSampleCount"] = value; }
        }

        /// <summary>
        /// Minutes between chart refreshes; parsed as an int.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public string RefreshEveryMinutes
        {
            // Kept as text, like DownSampleCount. The default "5" means a refresh every five
            // minutes once it is parsed.
            get { return ((string)(this["RefreshEveryMinutes"])); }
            set { this["RefreshEveryMinutes"] = value; }
        }

        /// <summary>
        /// Each monitored resource has a Thres and Span pair: CPU, single core, RAM, storage, GPU
        /// and network. Every one of them defaults to 60.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int CPUUsageThres
        {
            get { return ((int)(this["CPUUsageThres"])); }
            set { this["CPUUsageThres"] = value; }
        }

        /// <summary>
        /// Seconds, like every other span.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int CPUUsageSpan
        {
            // At the default PerfUpdFreq, this 60 second span is a window of 60 samples. With
            // PerfUpdFreq at 250 ms it would be 60 * 1000 / 250 = 240 samples.
            get { return ((int)(this["CPUUsageSpan"])); }
            set { this["CPUUsageSpan"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int SingleCoreUsageThres
        {
            // The per-core counterpart of CPUUsageThres, with the same default of 60.
            get { return ((int)(this["SingleCoreUsageThres"])); }
            set { this["SingleCoreUsageThres"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int SingleCoreUsageSpan
        {
            // With default frequencies, this window also holds 60 samples.
            get { return ((int)(this["SingleCoreUsageSpan"])); }
            set { this["SingleCoreUsageSpan"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int RAMUsageThres
        {
            // Paired with RAMUsageSpan. Both default to 60.
            get { return ((int)(this["RAMUsageThres"])); }
            set { this["RAMUsageThres"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int RAMUsageSpan
        {
            // A span in seconds, so at the default frequency this is a 60 sample window.
            get { return ((int)(this["RAMUsageSpan"])); }
            set { this["RAMUsageSpan"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int StorUsageThres
        {
            // Paired with StorUsageSpan, and with the storage device named by MonStorDevice.
            get { return ((int)(this["StorUsageThres"])); }
            set { this["StorUsageThres"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int StorUsageSpan
        {
            // A span in seconds. Its window length changes with PerfUpdFreq, just as the other
            // spans do.
            get { return ((int)(this["StorUsageSpan"])); }
            set { this["StorUsageSpan"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int GPUUsageThres
        {
            // Paired with GPUUsageSpan and the adapter named by MonGPUAdapter.
            get { return ((int)(this["GPUUsageThres"])); }
            set { this["GPUUsageThres"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int GPUUsageSpan
        {
            // 60 seconds, which is 60 samples at the default PerfUpdFreq.
            get { return ((int)(this["GPUUsageSpan"])); }
            set { this["GPUUsageSpan"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int NetworkUsageThres
        {
            // Paired with NetworkUsageSpan and the adapter named by MonNetAdapter.
            get { return ((int)(this["NetworkUsageThres"])); }
            set { this["NetworkUsageThres"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int NetworkUsageSpan
        {
            // The last of the span settings, read in seconds like the others.
            get { return ((int)(this["NetworkUsageSpan"])); }
            set { this["NetworkUsageSpan"] = value; }
        }

        /// <summary>
        /// This setting and the two after it hold a device or adapter name as free text, stored
        /// exactly as set. Unlike the numeric settings, their default attribute is empty text.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MonNetAdapter
        {
            get { return ((string)(this["MonNetAdapter"])); }
            set { this["MonNetAdapter"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MonStorDevice
        {
            // The text is returned verbatim. No lookup or existence check is done here.
            get { return ((string)(this["MonStorDevice"])); }
            set { this["MonStorDevice"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MonGPUAdapter
        {
            // As with the other two names, any string that is written is kept.
            get { return ((string)(this["MonGPUAdapter"])); }
            set { this["MonGPUAdapter"] = value; }
        }

        /// <summary>
        /// Defaults to false, so this is the only switch in this class that starts off.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool HideUnavailableApps
        {
            get { return ((bool)(this["HideUnavailableApps"])); }
            set { this["HideUnavailableApps"] = value; }
        }

        /// <summary>
        /// An int that defaults to 0. No range is enforced by this property.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int HomeIconSize
        {
            get { return ((int)(this["HomeIconSize"])); }
            set { this["HomeIconSize"] = value; }
        }

        /// <summary>
        /// The default is a relative path, not an absolute URL.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Feedback/index.html")]
        public string FeedbackUrl
        {
            get { return ((string)(this["FeedbackUrl"])); }
            set { this["FeedbackUrl"] = value; }
        }

        /// <summary>
        /// The user's options behind ManagedSettings, which a policy value overrides.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ActiveOptimization
        {
            get { return ((bool)(this["ActiveOptimization"])); }
            set { this["ActiveOptimization"] = value; }
        }

        /// <summary>
        /// Each switch from here through OptimizeForeground defaults to True, so a new user starts
        /// with every optimization switch on.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool VisualOptimization
        {
            // A stored flag only. Setting it changes no system state by itself.
            get { return ((bool)(this["VisualOptimization"])); }
            set { this["VisualOptimization"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool GraphicsOptimization
        {
            // Read and written under its own name, like every property here.
            get { return ((bool)(this["GraphicsOptimization"])); }
            set { this["GraphicsOptimization"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool BIOSOptimization
        {
            // Defaults to true, like the other optimization switches.
            get { return ((bool)(this["BIOSOptimization"])); }
            set { this["BIOSOptimization"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool PowerOptimization
        {
            // Nothing beyond the stored value happens in this getter.
            get { return ((bool)(this["PowerOptimization"])); }
            set { this["PowerOptimization"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool AffinityOptimization
        {
            // A boolean per user; its default text "True" is converted on first read.
            get { return ((bool)(this["AffinityOptimization"])); }
            set { this["AffinityOptimization"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool PriorityOptimization
        {
            // Like the switches above, this holds only the user's choice.
            get { return ((bool)(this["PriorityOptimization"])); }
            set { this["PriorityOptimization"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool OptimizeForeground
        {
            // The last of the eight switches that default to True.
            get { return ((bool)(this["OptimizeForeground"])); }
            set { this["OptimizeForeground"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool RunAtStartup
        {
            // The stored preference only. This property does not register anything with Windows.
            get { return ((bool)(this["RunAtStartup"])); }
            set { this["RunAtStartup"] = value; }
        }

        /// <summary>
        /// Days between automatic checks for a new Tuner version; 0 is never.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("7")]
        public int UpdateCheck
        {
            // The default of 7 means one week between update checks.
            get { return ((int)(this["UpdateCheck"])); }
            set { this["UpdateCheck"] = value; }
        }

        /// <summary>
        /// Days between automatic checks for new profiles; 0 is never.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("7")]
        public int UpdateProfiles
        {
            // Like UpdateCheck, the default of 7 is one week between profile checks.
            get { return ((int)(this["UpdateProfiles"])); }
            set { this["UpdateProfiles"] = value; }
        }

        /// <summary>
        /// 1 dark, 2 light, anything else follows Windows.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3")]
        public int ThemeColor
        {
            // The default of 3 is neither 1 nor 2, so a new user follows Windows.
            get { return ((int)(this["ThemeColor"])); }
            set { this["ThemeColor"] = value; }
        }

        /// <summary>
        /// Where the newest published version is read: an http(s) address, or a file relative to the program's folder.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("UpdateLocation/LatestVersion.txt")]
        public string UpdateLocation
        {
            // The default has the relative-file form, so unless it is changed the version is read
            // from a file under the program's folder.
            get { return ((string)(this["UpdateLocation"])); }
            set { this["UpdateLocation"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0001-01-01T00:00:00")]
        public global::System.DateTime LastUpdateCheck
        {
            // The default text parses to DateTime.MinValue, which is earlier than any real check
            // time.
            get { return ((global::System.DateTime)(this["LastUpdateCheck"])); }
            set { this["LastUpdateCheck"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0001-01-01T00:00:00")]
        public global::System.DateTime LastProfileCheck
        {
            // Like LastUpdateCheck, this starts at DateTime.MinValue until a value is stored.
            get { return ((global::System.DateTime)(this["LastProfileCheck"])); }
            set { this["LastProfileCheck"] = value; }
        }
    }
}
