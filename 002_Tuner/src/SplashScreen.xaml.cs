/*
 * Splash window that shows a 0–100 progress bar and the running executable's product version. Once
 * loaded, it passes itself to SystemInfo.Initialize as the listener, takes progress updates
 * through OnProgress and closes itself in OnComplete.
 */
using System.Diagnostics;
using System.Resources;
using System.Windows;

namespace Tuner
{
    /// <summary>
    /// SplashScreen.xaml 的交互逻辑
    /// </summary>
    public partial class SplashScreen :Window, SystemInfoListener
    {
        public bool Done = false;

        public SplashScreen()
        {
            InitializeComponent();

            Progress.Maximum = 100;
            Progress.Minimum = 0;
            Progress.Value = 0;

            Process process = Process.GetCurrentProcess();
            // The version is read from the file of the process's main module, so it is the product
            // version stamped on the running executable, shown after the localized VersionTitle
            // label.
            FileVersionInfo fileVersion =
                          FileVersionInfo.GetVersionInfo(process.MainModule.FileName);
            string version = Tuner.Properties.Resources.VersionTitle +" "+ fileVersion.ProductVersion.ToString();

            VersionText.Text = version;
        }

        #region SystemInfoListener
        public void OnComplete() 
        {
            // Closing the window is the only completion handling done here.
            Close();
        }

        public void OnProgress(int value)
        {
            Progress.Value = value;
        }
        #endregion

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Initialization starts only after the window has loaded, with this window as the
            // progress listener.
            SystemInfo.Initialize(this);
        }
    }
}
