namespace Tuner.Common
{
    /// <summary>
    /// One name per navigation target; each target's ToString returns its member.
    /// </summary>
    public enum ViewModelType
    {
        DashboardViewViewModel,
        MonitorViewViewModel,
        GlobalSettingsViewViewModel,
        ApplicationViewViewModel,
        SystemViewViewModel,
        LoggingViewViewModel,
        AlertViewViewModel,
        ConfigurationViewViewModel,
    }
}
