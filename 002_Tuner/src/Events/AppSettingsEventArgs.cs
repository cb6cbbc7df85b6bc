using System;
using Tuner.Settings;

namespace Tuner.Events
{
    /// <summary>
    /// Names the application whose settings are to be shown.
    /// </summary>
    public class AppSettingsEventArgs : EventArgs
    {
        public IMutableAppDetails App { get; }

        public AppSettingsEventArgs(IMutableAppDetails app)
        {
            App = app;
        }
    }
}
