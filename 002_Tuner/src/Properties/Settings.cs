namespace Tuner.Properties
{
    /// <summary>
    /// The Tuner's user settings, stored per user by the default settings provider. Default is
    /// the one synchronized instance; PropertyChanged fires on every set.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UpgradeFlag
        {
            get { return ((bool)(this["UpgradeFlag"])); }
            set { this["UpgradeFlag"] = value; }
        }

        /// <summary>
        /// Address of the LPTService endpoint (BasicHttpBinding).
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost:8733/LPTService")]
        public string LPTServiceAddress
        {
            get { return ((string)(this["LPTServiceAddress"])); }
            set { this["LPTServiceAddress"] = value; }
        }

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
            get { return ((int)(this["PerfUpdFreq"])); }
            set { this["PerfUpdFreq"] = value; }
        }

        /// <summary>
        /// Milliseconds between system measurements handed on for logging.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5000")]
        public int PerfCommitFreq
        {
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
            get { return ((string)(this["RefreshEveryMinutes"])); }
            set { this["RefreshEveryMinutes"] = value; }
        }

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
            get { return ((int)(this["CPUUsageSpan"])); }
            set { this["CPUUsageSpan"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int SingleCoreUsageThres
        {
            get { return ((int)(this["SingleCoreUsageThres"])); }
            set { this["SingleCoreUsageThres"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int SingleCoreUsageSpan
        {
            get { return ((int)(this["SingleCoreUsageSpan"])); }
            set { this["SingleCoreUsageSpan"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int RAMUsageThres
        {
            get { return ((int)(this["RAMUsageThres"])); }
            set { this["RAMUsageThres"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int RAMUsageSpan
        {
            get { return ((int)(this["RAMUsageSpan"])); }
            set { this["RAMUsageSpan"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int StorUsageThres
        {
            get { return ((int)(this["StorUsageThres"])); }
            set { this["StorUsageThres"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int StorUsageSpan
        {
            get { return ((int)(this["StorUsageSpan"])); }
            set { this["StorUsageSpan"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int GPUUsageThres
        {
            get { return ((int)(this["GPUUsageThres"])); }
            set { this["GPUUsageThres"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int GPUUsageSpan
        {
            get { return ((int)(this["GPUUsageSpan"])); }
            set { this["GPUUsageSpan"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int NetworkUsageThres
        {
            get { return ((int)(this["NetworkUsageThres"])); }
            set { this["NetworkUsageThres"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int NetworkUsageSpan
        {
            get { return ((int)(this["NetworkUsageSpan"])); }
            set { this["NetworkUsageSpan"] = value; }
        }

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
            get { return ((string)(this["MonStorDevice"])); }
            set { this["MonStorDevice"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MonGPUAdapter
        {
            get { return ((string)(this["MonGPUAdapter"])); }
            set { this["MonGPUAdapter"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool HideUnavailableApps
        {
            get { return ((bool)(this["HideUnavailableApps"])); }
            set { this["HideUnavailableApps"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int HomeIconSize
        {
            get { return ((int)(this["HomeIconSize"])); }
            set { this["HomeIconSize"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string FeedbackUrl
        {
            get { return ((string)(this["FeedbackUrl"])); }
            set { this["FeedbackUrl"] = value; }
        }
    }
}
