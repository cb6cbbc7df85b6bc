using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using Tuner.Settings;

namespace Tuner
{
    /// <summary>
    /// Checks for newer profiles at ManagedSettings.ProfileLocation and for a newer Tuner at the
    /// update location in Properties.Settings (a file whose first line that is not a # comment is
    /// the newest published version). An automatic check (not interactive) runs only when the UpdateProfiles or
    /// UpdateCheck days have passed since the last one; 0 days is never.
    /// </summary>
    public sealed class UpdateManager
    {
        public static UpdateManager Instance { get; } = new UpdateManager();

        private UpdateManager()
        {
        }

        private static bool IsDue(int days, DateTime lastCheck)
        {
            return days > 0 && DateTime.Now >= lastCheck.AddDays(days);
        }

        /// <summary>
        /// Profiles newer than the local ones go to the handler. Asked interactively, the handler
        /// is also given what was read when it is not newer, or null when nothing could be read,
        /// and says that the profiles are up to date.
        /// </summary>
        public void CheckForProfileUpdate(IUpdateHandler handler, bool interactive, string title, string msg)
        {
            if (!interactive)
            {
                if (!IsDue(ManagedSettings.Instance.UpdateProfiles, Properties.Settings.Default.LastProfileCheck)) return;
                Properties.Settings.Default.LastProfileCheck = DateTime.Now;
                Properties.Settings.Default.Save();
            }

            Profiles profiles = null;
            try
            {
                profiles = ProfileReader.ReadProfiles(ManagedSettings.Instance.ProfileLocation);
            }
            catch (Exception e)
            {
                Log.Instance.Error(title + ": " + msg, e);
            }

            if (interactive || (profiles != null && profiles.Timestamp > LocalProfiles.Instance.GetProfileTimestamp()))
            {
                handler.ProfilesRead(profiles);
            }
        }

        /// <summary>
        /// Tells the user when a newer version is published; asked interactively, also when there
        /// is none or the update location can't be read.
        /// </summary>
        public void CheckForAppUpdate(bool interactive)
        {
            if (!interactive)
            {
                if (!IsDue(ManagedSettings.Instance.UpdateCheck, Properties.Settings.Default.LastUpdateCheck)) return;
                Properties.Settings.Default.LastUpdateCheck = DateTime.Now;
                Properties.Settings.Default.Save();
            }

            Version current = Assembly.GetExecutingAssembly().GetName().Version;
            Version published;
            try
            {
                published = Version.Parse(ReadUpdateLocation(Properties.Settings.Default.UpdateLocation));
            }
            catch (Exception e)
            {
                Log.Instance.Error("Unable to check for updates", e);
                if (interactive)
                    Tell("Unable to check for updates.");
                return;
            }

            if (published > current)
                Tell("Version " + published + " is available. You have version " + current + ".");
            else if (interactive)
                Tell("You have the latest version.");
        }

        /// <summary>
        /// An http(s) location is downloaded; anything else is a file, relative to the program's
        /// folder.
        /// </summary>
        private static string ReadUpdateLocation(string location)
        {
            string text;
            if (location.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || location.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                using (HttpClient client = new HttpClient())
                {
                    text = client.GetStringAsync(location).GetAwaiter().GetResult();
                }
            }
            else
            {
                text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, location));
            }
            return text.Split('\n').Select(line => line.Trim()).First(line => line.Length > 0 && !line.StartsWith("#"));
        }

        private static void Tell(string text)
        {
            MessageBox.Show(text, Properties.Resources.MainTitle, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
