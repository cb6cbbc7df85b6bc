using System.Windows;
using System.Windows.Controls;
using Tuner.Settings;

namespace Tuner
{
    /// <summary>
    /// The Information tab: an application's record, and whether it is optimized.
    /// </summary>
    public partial class ApplicationView : UserControl
    {
        private IMutableAppDetails _app;

        public ApplicationView()
        {
            InitializeComponent();
        }

        public IMutableAppDetails App
        {
            get => _app;
            set
            {
                _app = value;
                DataContext = _app;
                Icon.IconImage = _app?.Image;
            }
        }

        /// <summary>
        /// The binding has written IsDisabled through to the stored app; this keeps it.
        /// </summary>
        private void DisabledBox_Click(object sender, RoutedEventArgs e)
        {
            LocalProfiles.Instance.Save();
        }
    }
}
