/*
 * Popup window that acts as the tray menu for the main window. Its items show and activate the
 * main window, open the options window, or start the exit sequence, and the popup hides itself
 * when the pointer leaves or it loses focus. Each time it becomes visible it re-checks whether the
 * settings item may be shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Tuner.Common;
using Tuner.Controls;

namespace Tuner
{
    /// <summary>
    /// TrayListMenu.xaml 的互動邏輯
    /// </summary>
    public partial class TrayListMenu : Window
    {
        #region Fields (1) 

        /// <summary>
        /// Window the menu acts on, supplied by the constructor.
        /// </summary>
        public MainWindow theMainWnd;

        #endregion Fields 


        #region Constructors (1) 

        //// 建構函式 (1)

        public TrayListMenu(MainWindow mainwnd)
        {
            this.InitializeComponent();
            this.theMainWnd = mainwnd;
        }

        #endregion Constructors 


        #region Methods (7)

        //// 方法 (7)

        // Private Methods (7) 

        private void OnMouseLeaveWnd(object sender, MouseEventArgs e)
        {
            // Hiding rather than closing keeps the same instance available to be shown again.
            this.Hide();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
        }
        private void OnExit(object sender, MouseButtonEventArgs e)
        {
            // Shutdown handling is left to the main window.
            this.theMainWnd?.ReadyToExit();
        }
        private void OnShowTunerWnd(object sender, MouseButtonEventArgs e)
        {
            if(this.theMainWnd != null)
            {
                // A hidden window is shown first and a minimized one restored, so Activate can
                // bring it to the front.
                if (this.theMainWnd.IsVisible == false)
                {
                    this.theMainWnd.Show();
                    if (this.theMainWnd.WindowState == WindowState.Minimized)
                    {
                        this.theMainWnd.WindowState = WindowState.Normal;
                    }
                }
                this.theMainWnd.Activate();
            }
            // The menu hides after this click even when no main window was given.
            this.Hide();
        }
        private void OnSetting(object sender, MouseButtonEventArgs e)
        {
            this.theMainWnd.ShowOptionsWnd();
            // Reuses the show-and-activate path so the main window comes forward after the options
            // window is opened; that method never reads the null event args.
            this.OnShowTunerWnd(this, null);
        }
        private void OnDeactivated(object sender, EventArgs e)
        {
            this.Hide();
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.Visibility == Visibility.Visible)
            {
                // Recomputed on every show, so a change to CanUserEditOptions takes effect without
                // recreating the menu; Collapsed also removes the item's space from the layout.
                this.SettingsMenuItem.Visibility = (ManagedSettings.Instance.CanUserEditOptions) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        #endregion Methods 
    }
}
