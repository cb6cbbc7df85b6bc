using System;

namespace Tuner.Events
{
    /// <summary>
    /// Application-wide events between views, view models and the monitor. The events are static,
    /// so a subscriber stays reachable until it unsubscribes.
    /// </summary>
    public static partial class EventManagerService
    {
        public static event EventHandler<AlertEventArgs> AddAlertEvent;
        public static event EventHandler ShowAppListEvent;
        public static event EventHandler CloseMainWindowEvent;
        public static event EventHandler OpenAboutWindowEvent;
        public static event EventHandler OpenFeedbackEvent;
        public static event EventHandler<double> ChangeSystemFontSizeEvent;
        public static event EventHandler<ThemeEventArgs> ThemeChangeEvent;

        public static void RaiseAddAlertEvent(object sender, AlertEventArgs e) => AddAlertEvent?.Invoke(sender, e);

        public static void RaiseChangeSystemFontSizeEvent(object sender, double fontSize) => ChangeSystemFontSizeEvent?.Invoke(sender, fontSize);

        public static void RaiseCloseMainWindowEvent(object sender) => CloseMainWindowEvent?.Invoke(sender, EventArgs.Empty);

        public static void RaiseOpenAboutWindowEvent(object sender) => OpenAboutWindowEvent?.Invoke(sender, EventArgs.Empty);

        public static void RaiseOpenFeedbackEvent(object sender) => OpenFeedbackEvent?.Invoke(sender, EventArgs.Empty);

        public static void RaiseShowAppList(object sender) => ShowAppListEvent?.Invoke(sender, EventArgs.Empty);

        public static void RaiseThemeChange(object sender, ThemeEventArgs e) => ThemeChangeEvent?.Invoke(sender, e);
    }
}
