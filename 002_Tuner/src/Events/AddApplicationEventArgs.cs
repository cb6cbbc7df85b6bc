using Tuner.Settings;

namespace Tuner.Events
{
    /// <summary>
    /// A newly added application; its settings are shown next, so it travels as the
    /// application of an AppSettingsEvent.
    /// </summary>
    public class AddApplicationEventArgs : AppSettingsEventArgs
    {
        public AddApplicationEventArgs(IMutableAppDetails app) : base(app)
        {
        }
    }
}
