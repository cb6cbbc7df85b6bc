using System;

namespace Tuner.Events
{
    /// <summary>
    /// The theme dictionary to load.
    /// </summary>
    public class ThemeEventArgs : EventArgs
    {
        public Uri ThemeUri { get; }

        public ThemeEventArgs(Uri themeUri)
        {
            ThemeUri = themeUri;
        }
    }
}
