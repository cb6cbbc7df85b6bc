/*
 * Lets the user pick applications from the local profiles and writes them, plus the global
 * settings when the checkbox is ticked, as XML to a file chosen in a save dialog. The list is
 * filled from LocalProfiles when the dialog is built. The export button then builds a Profiles
 * object stamped with the local profile timestamp, serializes it with XmlSerializer, and closes
 * the dialog only once the write has succeeded.
 */
using System;
using System.IO;
using System.Windows;
using System.Xml.Serialization;
using Tuner.Settings;

namespace Tuner.Windows
{
    /// <summary>
    /// Writes the chosen applications, and the global settings if asked, to a profile file that
    /// the import reads back.
    /// </summary>
    public partial class ExportDialog : Window
    {
        public ExportDialog()
        {
            InitializeComponent();
            AppList.ItemsSource = LocalProfiles.Instance.GetMutableAppList();
        }

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export Profiles",
                Filter = "Profiles (*.lpp)|*.lpp|All files (*.*)|*.*",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
            };
            // ShowDialog returns a nullable bool, so both a cancel and a closed dialog give a
            // value other than true, and nothing is written.
            if (saveFileDialog.ShowDialog(this) != true)
            {
                return;
            }

            Profiles profiles = new Profiles() { Timestamp = LocalProfiles.Instance.GetProfileTimestamp() };
            // Only the rows selected in the list go into the file. With none selected, the file
            // still carries the timestamp and, if asked for, the global profile.
            foreach (IMutableAppDetails app in AppList.SelectedItems)
            {
                profiles.AddApplication(app);
            }
            if (IncludeGlobal.IsChecked == true)
            {
                profiles.GlobalProfile = (ProfileDetails)(MutableProfile)LocalProfiles.Instance.GlobalSettings;
            }

            // Any failure in creating or serializing the file is logged and shown. The dialog then
            // stays open, so the user can try another path.
            try
            {
                using (FileStream stream = File.Create(saveFileDialog.FileName))
                {
                    new XmlSerializer(typeof(Profiles)).Serialize(stream, profiles);
                }
                Close();
            }
            catch (Exception ex)
            {
                Log.Instance.Error("ExportDialog", ex);
                MessageBox.Show(this, ex.Message, Properties.Resources.MainTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is shown modeless, where IsCancel doesn't close it.
            Close();
        }
    }
}
