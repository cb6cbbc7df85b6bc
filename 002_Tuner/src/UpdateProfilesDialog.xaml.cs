/*
 * On OK, reads the profile file from ManagedSettings.ProfileLocation and replaces the local
 * application list with it. It also updates the global settings when the file has them, then saves
 * and closes with true. If the file can't be read, the dialog shows an error and stays open.
 */
using System;
using System.Windows;
using Tuner.Settings;

namespace Tuner
{
    /// <summary>
    /// Restores the application profiles from the profile file, as the first start loads them.
    /// </summary>
    public partial class UpdateProfilesDialog : Window
    {
        public UpdateProfilesDialog()
        {
            InitializeComponent();
        }

        public string DialogTitle
        {
            get { return Title; }
            set { Title = value; }
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            Profiles profiles = null;
            try
            {
                profiles = ProfileReader.ReadProfiles(ManagedSettings.Instance.ProfileLocation);
            }
            catch (Exception ex)
            {
                Log.Instance.Error("UpdateProfilesDialog", ex);
            }
            // A null result, whether from an exception or from the reader itself, shows the import
            // error and leaves the window open for another try.
            if (profiles == null)
            {
                MessageBox.Show(this, Properties.Resources.ErrorImportingProfiles, Properties.Resources.MainTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            LocalProfiles.Instance.SetApps(profiles);
            if (profiles.GlobalProfile != null)
            {
                LocalProfiles.Instance.UpdateGlobalSettings(profiles.GlobalProfile);
            }
            // Saved only after both updates, so one write holds the whole restore.
            LocalProfiles.Instance.Save();
            DialogResult = true;
        }
    }
}
