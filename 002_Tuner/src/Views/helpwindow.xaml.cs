using System;
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using WinForms = System.Windows.Forms;

namespace Tuner.Views
{
    /// <summary>
    /// Interaction logic for helpWindow.xaml
    /// </summary>
    public partial class helpWindow : Window
    {
        public helpWindow()
        {
            InitializeComponent();
            InitializeWebView();

            var width = SystemParameters.PrimaryScreenWidth;
            var height = SystemParameters.PrimaryScreenHeight;

            this.Width = width * 0.7;   // or desired width
            this.Height = height * 0.8; // or desired height

        }

        private bool IsWebView2RuntimeAvailable()
        {
            try
            {
                string version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                return !string.IsNullOrEmpty(version);
            }
            catch
            {
                return false;
            }
        }

        private async void InitializeWebView()
        {
            try
            {
                // Without the runtime, creating the environment would throw. The window closes
                // after the message instead of showing a blank page; the close is queued, so it
                // comes after the caller's Show, not inside the constructor.
                if (!IsWebView2RuntimeAvailable())
                {
                    WinForms.MessageBox.Show(
                        "WebView2 Runtime is not installed. Please install the application using https://developer.microsoft.com/en-us/Microsoft-edge/webview2/?form=MA13LH.",
                        "Error",
                        WinForms.MessageBoxButtons.OK,
                        WinForms.MessageBoxIcon.Error);

                    Dispatcher.BeginInvoke(new Action(Close));
                    return;
                }

                // Each window gets a fresh GUID-named data folder under the temp path, so two help
                // windows never share or lock one WebView2 profile. The folder is deleted once the
                // window is closed and its browser process has let go of it.
                string userDataPath = Path.Combine(
                    Path.GetTempPath(),
                    "LPTunerUserData_" + Guid.NewGuid().ToString("N"));

                var env = await CoreWebView2Environment.CreateAsync(null, userDataPath);
                env.BrowserProcessExited += (s, e) => Directory.Delete(userDataPath, true);
                Closed += (s, e) => webView2.Dispose();

                await webView2.EnsureCoreWebView2Async(env);

                // Help pages are copied beside the program, wherever it is started from.
                string helpPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Help");

                webView2.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "app.local",
                    helpPath,
                    CoreWebView2HostResourceAccessKind.Allow);

                webView2.Source = new Uri("https://app.local/index.html");
            }
            catch (Exception ex)
            {
                // Because this method is async void, any failure must be caught here. Otherwise it
                // would be rethrown on the dispatcher.
                WinForms.MessageBox.Show(
                    "Failed to initialize WebView2:\n" + ex,
                    "Error",
                    WinForms.MessageBoxButtons.OK,
                    WinForms.MessageBoxIcon.Error);
            }
        }

    }
}
