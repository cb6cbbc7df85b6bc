/*
 * Browse fills in the path and, if the name box is empty, the name. OK trims both values and
 * warns, keeping the window open, when LocalProfiles already has that name or executable.
 * Otherwise it builds the new app with one profile and closes with true.
 */
using System.IO;
using System.Windows;
using Tuner.Settings;

namespace Tuner.Windows
{
    /// <summary>
    /// Asks for the name and executable of a new application. NewApp is set only on OK.
    /// </summary>
    public partial class AddAPPWnd : Window
    {
        public IMutableAppDetails NewApp { get; private set; }

        public AddAPPWnd()
        {
            InitializeComponent();
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select Application",
                Multiselect = false,
                Filter = "Programs (*.exe)|*.exe|All files (*.*)|*.*"
            };
            if (openFileDialog.ShowDialog(this) == true)
            {
                AppPath.Text = openFileDialog.FileName;
                // A name that was already typed is kept; otherwise C:\Tools\viewer.exe gives the
                // name viewer.
                if (string.IsNullOrEmpty(AppName.Text))
                {
                    AppName.Text = Path.GetFileNameWithoutExtension(openFileDialog.FileName);
                }
            }
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            string name = AppName.Text.Trim();
            string path = AppPath.Text.Trim();
            // The name is checked first, so an entry that matches in both name and path gets only
            // the name warning.
            if (!LocalProfiles.Instance.IsAppNameUnique(name))
            {
                MessageBox.Show(this, "An application of this name is already in the list.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!LocalProfiles.Instance.IsAppLocationUnique(path))
            {
                MessageBox.Show(this, "This executable is already in the list.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            NewApp = LocalProfiles.Instance.CreateAppDetail();
            NewApp.Name = name;
            NewApp.LaunchPath = path;
            // ExeFilename keeps the extension, viewer.exe, while the default name left it out.
            NewApp.ExeFilename = Path.GetFileName(path);
            // The app's settings page opens on its first profile, so it gets one.
            IMutableProfileDetails profile = LocalProfiles.Instance.CreateProfile();
            profile.ProfileName = "Default";
            profile.SaveChanges();
            NewApp.AddProfile(profile);
            DialogResult = true;
        }
    }
}
