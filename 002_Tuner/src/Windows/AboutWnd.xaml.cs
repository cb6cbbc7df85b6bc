/*
 * Fills the title from the resources and the version line from the running assembly's version,
 * such as the version label followed by 1.2.0.0.
 */
using System.Reflection;
using System.Windows;

namespace Tuner.Windows
{
    /// <summary>
    /// Interaction logic for AboutWnd.xaml
    /// </summary>
    public partial class AboutWnd : Window
    {
        public AboutWnd()
        {
            InitializeComponent();
            TitleText.Text = Properties.Resources.MainTitle;
            VersionText.Text = Properties.Resources.VersionTitle + " " + Assembly.GetExecutingAssembly().GetName().Version;
        }
    }
}
