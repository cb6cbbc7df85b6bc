using System.Windows;
using Tuner.Settings;

namespace Tuner.Windows
{
    /// <summary>
    /// Shows the applications of an imported profile file and adds the apps and profiles the
    /// user doesn't have yet.
    /// </summary>
    public partial class ImportDialog : Window
    {
        private readonly Profiles _profiles;

        public ImportDialog(Profiles profiles)
        {
            InitializeComponent();
            _profiles = profiles;
            AppList.ItemsSource = profiles.GetMutableAppList();
        }

        private void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            LocalProfiles.Instance.ImportMissing(_profiles);
            LocalProfiles.Instance.Save();
            DialogResult = true;
        }
    }
}
