using System;

namespace Tuner.Events
{
    /// <summary>
    /// The application events, apart because their arguments carry Tuner.Settings types.
    /// </summary>
    public static partial class EventManagerService
    {
        public static event EventHandler<AppSettingsEventArgs> AppSettingsEvent;

        /// <summary>
        /// A new application is shown through the application settings event.
        /// </summary>
        public static void RaiseAddApplication(object sender, AddApplicationEventArgs e) => AppSettingsEvent?.Invoke(sender, e);

        public static void RaiseAppSettingsEvent(object sender, AppSettingsEventArgs e) => AppSettingsEvent?.Invoke(sender, e);
    }
}
