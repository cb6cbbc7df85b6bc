/*
 * Runs the main window of a performance-tuning desktop tool. The constructor gates startup in a
 * fixed order: it loads the theme, shows a splash screen, checks the hardware, syncs stored
 * profiles, checks the optimizer service and opens the database context. It then wires
 * policy-registry monitoring, system-parameter changes and event-service handlers before binding
 * the view model. After that, four content panels are switched by the SelectedPanelItem number (1
 * home, 2 monitor, 3 settings, 4 system), and unsaved settings can block a switch. Minimizing
 * hides the window; the tray icon or a second instance brings it back. Alerts and measurements go
 * into one shared database context under its lock, and static fields let other code reach the
 * window and the alert flags.
 */
using LiveChartsCore.Drawing;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Tuner.Common;
using Tuner.Events;
using Tuner.Optimization;
using Tuner.Settings;
using Tuner.ViewModels;
using Tuner.Views;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using MessageBox = System.Windows.MessageBox;
using Clipboard = System.Windows.Clipboard;
using MessageBoxImage = System.Windows.MessageBoxImage;
using TextDataFormat = System.Windows.TextDataFormat;
using Tuner.Windows;
using MessageBoxButton = System.Windows.MessageBoxButton;
using Tuner.Controls;
using Tuner.Services.Navigation;
using Tuner.Properties;
using Tuner.Models;
using Tuner.Services;
using System.Collections;
using SharpDX.DXGI;
using System.ServiceModel.Channels;
namespace Tuner
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IDisposable
    {
        /// <summary>
        /// Set first in the constructor, so it points at the most recently constructed window even
        /// when that constructor returns early; GetMainWindow and OnOtherInstanceStarted read it.
        /// </summary>
        private static MainWindow _mwnd;
        /// <summary>
        /// Created once in MainWindow_Loaded and positioned beside the cursor on each right click
        /// of the tray icon.
        /// </summary>
        public TrayListMenu TrayMenu;
        public NotifyIcon NotificationIcon;
        /// <summary>
        /// Assigned only if the constructor gets past its exit checks; otherwise it stays null,
        /// which OnClosed and Dispose tolerate through null-conditional calls.
        /// </summary>
        private readonly RegKeyMonitor _policyMonitor;
        /// <summary>
        /// Besides holding the data, this object is the lock that AddAlert and AddMeasurement take.
        /// </summary>
        private readonly LPTDBContext _dbContext;
        /// <summary>
        /// Each listener gets policyChanged() on every policy registry change, in the order added,
        /// and once at startup.
        /// </summary>
        public List<IRespondToPolicy> PolicyListeners = new List<IRespondToPolicy>();
        /// <summary>
        /// True from the moment an alert is claimed until its dialog is answered, so only one
        /// suspended-process dialog is queued at a time.
        /// </summary>
        public static bool isDialogOpen;
        /// <summary>
        /// Set after the first alert is answered and never cleared afterwards. It stops further
        /// alerts and ends the StartProcessMonitoring loop.
        /// </summary>
        public static bool preventDialog;

        //in order to access the MainWindow via a static to find gracefully close controls
        public static MainWindow GetMainWindow()
        {
            return _mwnd;
        }

        /// <summary>
        /// Reset to false at construction and set to true only when the user answers Yes in the
        /// suspended-process dialog.
        /// </summary>
        public static bool disableSystemSettings { get; set; }
        public MainWindowViewModel MainWindowViewModel { get; }
        /// <summary>
        /// Each failed startup check shows a message, queues a shutdown and returns, leaving the
        /// later fields and subscriptions unset. The view model is bound only at the very end.
        /// </summary>
        public MainWindow(MainWindowViewModel mainWindowViewModel)
        {
            _mwnd = this;

            // This needs to be done before instantiating anything that depends on the theme.
            LoadTheme();

            // This helps to close resource dictionary bug if we launch the application by settings page.
            Window hostWindow = new Window() { Visibility = System.Windows.Visibility.Hidden, ShowInTaskbar = false, Width = 0, Height = 0, WindowStyle = WindowStyle.None };
            // The hidden zero-size window owns the splash screen. ShowDialog blocks the
            // constructor until the splash screen closes.
            hostWindow.Show();
            SplashScreen splashScreen = new SplashScreen() { Owner = hostWindow };
            splashScreen.ShowDialog();
            hostWindow.Close();

            // Stays false, which ends startup below, unless system data is present and both the
            // manufacturer and model checks pass.
            bool supportedSystemDetected = false;
            disableSystemSettings = false;
            isDialogOpen = false;
            preventDialog = false;

            if (SystemInfo.Instance.SystemData != null)
            {
                String mfg = SystemInfo.Instance.SystemData.System_Manufacturer;
                String model = SystemInfo.Instance.SystemData.System_Model;

                // The manufacturer is upper-cased and must equal the expected name exactly. The
                // model, also upper-cased, must begin with one of the two listed prefixes, so any
                // letter case of a matching model name passes.
                if (mfg != null && "EVRITRA".CompareTo(mfg.ToUpper()) == 0)
                {
                    if (model != null &&
                        (model.ToUpper().StartsWith("THINKPAD P") ||
                         model.ToUpper().StartsWith("THINKSTATION P")))
                    {
                        supportedSystemDetected = true;
                    }
                }
            }


            //This tuner supports "P" machines .. this only allows the thinkstation/thinkpad "P" series machines
            if (!supportedSystemDetected)
            {
                System.Windows.MessageBox.Show("Evritra Performance Tuner is only supported on ThinkStation and ThinkPad P series computers.",
                    "Unsupported Hardware", MessageBoxButton.OK, MessageBoxImage.Hand);
                System.Windows.Application.Current.Shutdown();
                // Shutdown only queues the exit: the return keeps the rest of the constructor from running.
                return;
            }

            //Update the in-memory profiles settings from the managedsettings profile file.
            try
            {
                // The profile file is read only when no apps are stored locally or a policy sets
                // the profile location. In every other case the local profiles are kept untouched.
                if (LocalProfiles.Instance.AppCount() == 0 || ManagedSettings.Instance.HasPolicyProfileLocation)
                {
                    Profiles profiles = ProfileReader.ReadProfiles(ManagedSettings.Instance.ProfileLocation);
                    if (profiles != null) //if we can't read, do nothing
                    {
                        // The file replaces the local profiles when it is newer or when nothing is
                        // stored locally. For example, with a local timestamp of 5, a file stamped
                        // 7 replaces the profiles, while a file stamped 5 is ignored unless the
                        // app count is 0.
                        if (profiles.Timestamp > LocalProfiles.Instance.GetProfileTimestamp() ||
                            LocalProfiles.Instance.AppCount() == 0)
                        {
                            // Apps are set first, then the global settings if the file has any,
                            // and only then is everything saved in one step.
                            LocalProfiles.Instance.SetApps(profiles);
                            if (profiles.GlobalProfile != null)
                            {
                                LocalProfiles.Instance.UpdateGlobalSettings(profiles.GlobalProfile);
                            }

                            IMutableProfileDetails gs = LocalProfiles.Instance.GlobalSettings;

                            LocalProfiles.Instance.Save();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A read or save failure ends the program only when no local apps exist. Otherwise
                // startup continues with the existing profiles, and the exception is dropped.
                if (LocalProfiles.Instance.AppCount() == 0)
                {
                    System.Windows.MessageBox.Show("Unable to load application profiles.  The application must exit.", Properties.Resources.MainTitle,
                        MessageBoxButton.OK, MessageBoxImage.Hand);
                    // Exit code 1 marks this path as a failure, unlike the other shutdowns in the
                    // constructor.
                    System.Windows.Application.Current.Shutdown(1);
                    return;
                }
            }

            // The same singleton is later registered as a policy listener and stopped in OnClosed.
            Optimizer theOptimizer = Optimizer.GetInstance();
            if (theOptimizer.ServiceFailure)
            {
                System.Windows.MessageBox.Show("Unable to connect to the LPT Service.  Make sure it has not been disabled.  The application must close.", "Fatal Error",
                    MessageBoxButton.OK, MessageBoxImage.Hand);
                System.Windows.Application.Current.Shutdown();
                return;
            }

            // Created only after every exit check has passed, so an early return leaves it null.
            _dbContext = new LPTDBContext(true, false);

            // Run RefreshViewsPeriodically in a separate Task asynchronously
            int refreshEveryMinutes = int.Parse(Properties.Settings.Default.RefreshEveryMinutes);
            // Started on a pool thread and not awaited, so the constructor continues at once.
            Task.Run(() => _dbContext.RefreshViewsPeriodically(refreshEveryMinutes));

            var perfMonitor = PerfMonitor.Default;
            // A DisableLogging value of 1 in the registry turns logging off on the context before
            // anything else uses it.
            if (ShouldDisableLogging())
            {
                _dbContext.IsLoggingEnabled = false;
            }

            // Only a HomeIconSize change is saved immediately (see OnSettingsPropertyChanged);
            // other settings are saved at close.
            Properties.Settings.Default.PropertyChanged += OnSettingsPropertyChanged;

            // Must come before the listener registrations below, because it creates the named
            // panels they add.
            InitializeComponent();

            SingleInstanceManager.OtherInstanceStarted += OnOtherInstanceStarted;

            PolicyListeners.Add(SettingPanel);
            PolicyListeners.Add(HomePanel);
            PolicyListeners.Add(ApplicationCenterViewControl.AppSettingsControl);
            PolicyListeners.Add(ConfigurationViewControl);
            PolicyListeners.Add(Optimizer.GetInstance());

            // Watches the policy root under local machine for both subkey and value changes.
            _policyMonitor = new RegKeyMonitor(RegistryHive.LocalMachine, ManagedSettings.POL_ROOT);
            _policyMonitor.RegChangeNotifyFilter = (RegChangeNotifyFilter.Key | RegChangeNotifyFilter.Value);
            _policyMonitor.RegChanged += PolicyChangeEvent;
            // Runs once by hand before Start, so the Run key and every listener reflect the
            // current policy at startup, not only after the first change.
            PolicyChangeEvent(null, null);
            _policyMonitor.Start();

            // A change in icon width is taken as the cue that the system text scale changed (see
            // SystemParameters_StaticPropertyChanged).
            SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;

            EventManagerService.OpenAboutWindowEvent += OpenAboutWindowEvent;
            EventManagerService.OpenFeedbackEvent += OpenFeedbackEvent;
            EventManagerService.AddAlertEvent += AddAlertEvent;
            EventManagerService.ThemeChangeEvent += ThemeChangeEvent;
            EventManagerService.AppSettingsEvent += AppSettingsEvent;

            splashScreen.Close();
            hostWindow.Close();

            // Assigned last, after the early-return checks, and becomes the binding source for the
            // window.
            MainWindowViewModel = mainWindowViewModel;
            this.DataContext = MainWindowViewModel;
            // Text scaling has to wait until the visual tree exists, which is why it is applied on
            // Loaded rather than here.
            this.Loaded += OnMainWindowLoaded;
        }

        #region for TextScale Feature
        /// <summary>
        /// Other system parameter changes are ignored, so text is rescaled only when IconWidth
        /// changes.
        /// </summary>
        private void SystemParameters_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IconWidth")
            {
                FontSizeScale();
            }
        }

        /// <summary>
        /// First notifies the other views with the current message font size, then applies the
        /// scale transform to each TextBlock currently in this window's visual tree. Text blocks
        /// created later are not covered by this pass.
        /// </summary>
        private void FontSizeScale()
        {
            // Raise the event to notify other views about the "IconWidth" change
            EventManagerService.RaiseChangeSystemFontSizeEvent(this, SystemFonts.MessageFontSize);
            IEnumerable<TextBlock> childTextBlocks = UtilityVisual.FindVisualChildren<TextBlock>(this);
            foreach (TextBlock control in childTextBlocks)
            {
                TextScaleFactor.ScaleTransform(control);
            }
        }

        private void OnMainWindowLoaded(object sender, RoutedEventArgs e)
        {
            FontSizeScale();
        }
        #endregion

        /// <summary>
        /// Polls every five seconds until preventDialog becomes true. Each pass raises an alert
        /// when the named process is running and the GPU Engine counter category is missing or has
        /// no instances. For example, if the process is running and the category reports zero
        /// instances, ShowProcessAlert is called; once it has instances, no alert is raised.
        /// </summary>
        private async void StartProcessMonitoring(string processName)
        // Task that asynchronously checks for the process name and shows an alert when it runs while no GPU engine instances are found
        {
            while (preventDialog == false)
            {
                bool isRunning = GetProcessStatus(processName);
                bool hasNoGpuInstances = true;

                // If the category does not exist, hasNoGpuInstances stays true, so a running
                // process alone is enough to raise the alert.
                if (PerformanceCounterCategory.Exists("GPU Engine"))
                {
                    PerformanceCounterCategory category = new PerformanceCounterCategory("GPU Engine");
                    string[] instances = category.GetInstanceNames();
                    hasNoGpuInstances = instances.Length == 0;
                }

                // Show alert only if the process is running, no GPU instance and dialog is not open
                if (isRunning & hasNoGpuInstances)
                {
                    ShowProcessAlert();
                }

                // Check every five seconds
                await Task.Delay(5000);
            }
        }

        /// <summary>
        /// The name is matched the way Process.GetProcessesByName expects it, without the
        /// extension. Any exception while listing processes is reported as not running.
        /// </summary>
        private bool GetProcessStatus(string processName)
        {
            try
            {
                var processes = Process.GetProcessesByName(processName);
                return processes.Length > 0;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks both flags and claims the dialog in one call, so it returns true only for the
        /// caller that finds no dialog pending and no prior answer.
        /// </summary>
        public static bool shouldShowProcessAlert()
        {
            // Check both flags and mark the dialog as open
            if (!preventDialog && !MainWindow.isDialogOpen)
            {
                isDialogOpen = true;
                return true;
            }
            return false;
        }

        public static void ShowProcessAlert()
        {
            if (!shouldShowProcessAlert())
                return;

            // Queued to the UI dispatcher at Background priority, so the alert can be requested
            // from any thread and the dialog appears later on the UI thread.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var result = MessageBox.Show(
                    "SystemSettings.exe is running in a suspended state. Do you want to terminate it to ensure proper logging of GPU usage?",
                    "Suspended Process Detected",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    disableSystemSettings = true;
                }

                // Either answer ends alerting for good; only Yes also sets disableSystemSettings.
                isDialogOpen = false;
                preventDialog = true;
            }), DispatcherPriority.Background);
        }


        /// <summary>
        /// The same theme selection logic used at startup is rerun on every theme change.
        /// </summary>
        private void ThemeChangeEvent(object sender, ThemeEventArgs args)
        {
            LoadTheme();
        }

        /// <summary>
        /// A ThemeColor of 1 forces dark and 2 forces light; any other value follows the system.
        /// For example, 0 on a system set to dark selects the dark dictionary.
        /// </summary>
        private void LoadTheme()
        {
            if (ManagedSettings.Instance.ThemeColor == 1)
            {
                ChangeTheme(Theme.Instance.DarkThemeUri);
            }
            else if (ManagedSettings.Instance.ThemeColor == 2)
            {
                ChangeTheme(Theme.Instance.LightThemeUri);
            }
            else
            {
                if (Theme.IsSystemThemeDark())
                {
                    ChangeTheme(Theme.Instance.DarkThemeUri);
                }
                else
                {
                    ChangeTheme(Theme.Instance.LightThemeUri);
                }
            }
        }

        /// <summary>
        /// Replaces whatever sits at index 0 of the application's merged dictionaries, so the theme
        /// dictionary must occupy that slot and at least one merged dictionary must exist, or the
        /// index throws.
        /// </summary>
        public void ChangeTheme(Uri themeUri)
        {
            ResourceDictionary resourceDict = new ResourceDictionary() { Source = themeUri };
            ResourceDictionary oldResourceDict = System.Windows.Application.Current.Resources.MergedDictionaries[0];
            System.Windows.Application.Current.Resources.MergedDictionaries.Remove(oldResourceDict);
            System.Windows.Application.Current.Resources.MergedDictionaries.Insert(0, resourceDict);
        }


        private void AddAlertEvent(object sender, AlertEventArgs eventArgs)
        {
            AddAlert(eventArgs.Alert);
        }

        /// <summary>
        /// A new application is added to the profiles and saved. Either way the applications page,
        /// which shows the app's settings on the same event, is brought up.
        /// </summary>
        private void AppSettingsEvent(object sender, AppSettingsEventArgs e)
        {
            // Only AddApplicationEventArgs adds and saves the app. Every variant then switches to
            // the applications view unless it is already showing.
            if (e is AddApplicationEventArgs)
            {
                LocalProfiles.Instance.AddNewApp(e.App);
                LocalProfiles.Instance.Save();
            }
            if (!(MainWindowViewModel.NavigationService.CurrentView is ApplicationViewViewModel))
                MainWindowViewModel.ApplicationViewCommand.Execute(null);
        }

        private void OpenFeedbackEvent(object sender, EventArgs e)
        {
            // A relative FeedbackUrl is a page beside the program; an absolute one is used as it is.
            Process.Start(new ProcessStartInfo(new Uri(new Uri(AppContext.BaseDirectory), Properties.Settings.Default.FeedbackUrl).AbsoluteUri) { UseShellExecute = true });
        }

        private void OpenAboutWindowEvent(object sender, EventArgs e)
        {
            // Modal and owned by this window, so the main window stays blocked until the about box
            // closes.
            AboutWnd about = new AboutWnd() { Owner = this };
            about.ShowDialog();
        }

        private void PolicyChangeEvent(object sender, EventArgs e)
        {
            // The Run key is updated before the listeners, so it follows the new RunAtStartup
            // value even if a listener throws.
            UpdateRunAtStartupKey();

            // Copy the listeners in case the list changes while they are notified
            List<IRespondToPolicy> listeners = new List<IRespondToPolicy>();
            listeners.AddRange(PolicyListeners);

            foreach (IRespondToPolicy listener in listeners)
            {
                listener.policyChanged();
            }
        }

        /// <summary>
        /// Maintains the windows run at start key 
        /// </summary>
        public static void UpdateRunAtStartupKey()
        {
            // Any exception from opening or writing the key is swallowed, and the Run entry stays
            // as it was.
            try
            {
                // The per-user Run key is opened writable. If it is missing, nothing changes, and
                // it is written only when its state differs from RunAtStartup. The value stored is
                // the program's path.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {
                    if (key != null)
                    {
                        // Only the value's presence counts, so an existing entry holding a
                        // different path is treated as set and left as it is.
                        bool isSet = (key.GetValue("EvritraPerformanceTuner", null) != null);
                        if (ManagedSettings.Instance.RunAtStartup && !isSet)
                        {
                            key.SetValue("EvritraPerformanceTuner", Environment.ProcessPath, RegistryValueKind.String);
                        }
                        else if (!ManagedSettings.Instance.RunAtStartup & isSet)
                        {
                            key.DeleteValue("EvritraPerformanceTuner");
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Other settings changes are not saved here and wait for the save in OnClosed.
        /// </summary>
        private static void OnSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "HomeIconSize") Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Marshaled to the UI thread, since the other instance's notice may arrive on another
        /// thread. Nothing happens before a main window exists.
        /// </summary>
        private static void OnOtherInstanceStarted(object sender, StartupEventArgs e)
        {
            if (_mwnd != null && System.Windows.Application.Current != null)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() => { _mwnd.ShowWindow(); }));
            }
        }

        /// <summary>
        /// Show comes first because minimizing hides the window in OnStateChanged; the state is
        /// then restored before the window is activated.
        /// </summary>
        public void ShowWindow()
        {
            Show();

            if (WindowState == WindowState.Minimized)
                WindowState = System.Windows.WindowState.Normal;

            Activate();
            Focus();
        }

        /// <summary>
        /// Minimizing hides the window entirely, and it comes back only through the tray icon or
        /// ShowWindow. Each state sets the frame margin and border for that state.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                // WorkAround for WPF bug when the window is maximized with WindowStyle = None
                // BAND 73556: Windows itself adds a border of 7px all around the screen when window is set to maximizes with ResizeMode = NoResize
                WindowFrame.Margin = new Thickness(7);
                WindowFrame.BorderThickness = new Thickness(0, 0, 0, 0);
            }
            else if (WindowState == WindowState.Minimized)
            {
                Hide();
            }
            else
            {
                // Normal state undoes the maximized margin and restores a 1-pixel border on every
                // side.
                WindowFrame.Margin = new Thickness(0, 0, 0, 0);
                WindowFrame.BorderThickness = new Thickness(1, 1, 1, 1);
            }
            base.OnStateChanged(e);
        }

        /// <summary>
        /// Starts on the home panel, creates the tray menu and tray icon, and then runs the app and
        /// profile update checks.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            SelectedPanelItem = 1;
            this.HomePanel.Visibility = System.Windows.Visibility.Visible;
            this.MonitorPanel.Visibility = System.Windows.Visibility.Hidden;
            SettingPanel.Visibility = System.Windows.Visibility.Hidden;

            if (TrayMenu is null)
            {
                TrayMenu = new TrayListMenu(this);
            }

            // The tray icon is built from the bitmap resource's icon handle and is visible at
            // once; OnClosed hides it and Dispose releases it.
            NotificationIcon = new NotifyIcon()
            {
                Icon = System.Drawing.Icon.FromHandle(Properties.Resources.lpt.GetHicon()),
                Visible = true
            };

            // Acts only while the window is hidden; double-clicking when the window is visible
            // does nothing.
            NotificationIcon.DoubleClick += (sender1, args) =>
            {
                if (!this.IsVisible)
                {
                    Show();
                    Activate();
                    WindowState = WindowState.Normal;
                }
            };

            NotificationIcon.MouseDown += NotificationIcon_MouseDown;

            NotificationIcon.Text = Properties.Resources.MainTitle;

            // needed for AppUpdate to make sure there is an owner
            UpdateManager.Instance.CheckForAppUpdate(false);
            // The profile check is given ConfigurationViewControl along with a title and a status
            // message.
            UpdateManager.Instance.CheckForProfileUpdate(ConfigurationViewControl, false, "Update Profiles", "Checking for profile updates...");
            Focus();
        }

        private void NotificationIcon_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {

            // Places the menu's bottom-right corner at the cursor. When options are locked, it
            // sits 36 units lower. For example, a cursor at (1000, 800) with a 200×300 menu gives
            // Left 800 and Top 500, or Top 536 when locked.
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                TrayMenu.Owner = this;
                if (ManagedSettings.Instance.CanUserEditOptions)
                {
                    TrayMenu.Left = System.Windows.Forms.Cursor.Position.X - TrayMenu.Width;
                    TrayMenu.Top = System.Windows.Forms.Cursor.Position.Y - TrayMenu.Height;
                }
                else
                {
                    TrayMenu.Left = System.Windows.Forms.Cursor.Position.X - TrayMenu.Width;
                    TrayMenu.Top = System.Windows.Forms.Cursor.Position.Y - TrayMenu.Height + 36;
                }
                TrayMenu.Show();
            }
        }

        /// <summary>
        /// Teardown order is fixed: the tray icon is hidden, the menu is closed, monitors and the
        /// optimizer are stopped, settings are saved, and the close event is raised last.
        /// </summary>
        private void OnClosed(object sender, EventArgs e)
        {
            // sometimes the NotifyIcon remains in system tray until you hover over it on alt-tab, etc. So need to set Visible to false
            if (NotificationIcon != null)
            {
                NotificationIcon.Visible = false;
            }

            TrayMenu?.Close();
            _policyMonitor?.Stop();
            this.SystemPanel.Monitor.Stop();
            PerfMonitor.Default?.Dispose();
            Optimizer.GetInstance().Stop();
            Properties.Settings.Default.Save();
            EventManagerService.RaiseCloseMainWindowEvent(this);
        }
        /// <summary>
        /// Holds 1 home, 2 monitor, 3 settings or 4 system; a value that was never set reads as 0.
        /// </summary>
        public int SelectedPanelItem
        {
            get
            {
                object panel = GetValue(SelectedPanelProperty);
                if (panel != null)
                {
                    return (int)panel;
                }
                return 0;
            }
            set
            {
                SetValue(SelectedPanelProperty, value);
            }
        }
        /// <summary>
        /// Registered without metadata, so there is no change callback; callers must call
        /// UpdateMainButtons after changing the value.
        /// </summary>
        public static readonly DependencyProperty SelectedPanelProperty = DependencyProperty.Register("SelectedPanelItem", typeof(int), typeof(MainWindow));

        /// <summary>
        /// Each of the four buttons gets its selected style only when its number matches. A value
        /// outside 1 to 4 leaves all of them unselected.
        /// </summary>
        public void UpdateMainButtons()
        {
            if (1 == SelectedPanelItem) { HomeButton.Style = (Style)this.FindResource("HomeSty_Selected"); } else { HomeButton.Style = (Style)this.FindResource("HomeSty"); };
            if (2 == SelectedPanelItem) { MonitorButton.Style = (Style)this.FindResource("MonitorSty_Selected"); } else { MonitorButton.Style = (Style)this.FindResource("MonitorSty"); };
            if (3 == SelectedPanelItem) { SettingButton.Style = (Style)this.FindResource("SettingSty_Selected"); } else { SettingButton.Style = (Style)this.FindResource("SettingSty"); };
            if (4 == SelectedPanelItem) { SystemButton.Style = (Style)this.FindResource("SystemSty_Selected"); } else { SystemButton.Style = (Style)this.FindResource("SystemSty"); };
        }

        /// <summary>
        /// If the user is in the Settings Page, and they haven't saved their changes -- 
        /// prompt them to do so before changing the pages.
        /// </summary>
        private bool MaybeSaveProfiles()
        {
            // Only the settings panel can hold unsaved edits. A false result keeps the current
            // page, while true or null lets the switch go ahead.
            if (SelectedPanelItem == 3)
            {
                if (SettingPanel.IsDirty())
                {
                    bool? result = SettingPanel.PromptToSaveBeforeClose();
                    if (result == false)
                    {
                        return false;  // User clicked CANCEL or their save failed   
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Does nothing if home is already showing; otherwise it asks about unsaved settings, then
        /// shows only the home panel and restyles the buttons.
        /// </summary>
        public void HomeButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedPanelItem != 1)
            {
                if (!MaybeSaveProfiles())
                {
                    return;
                }
                SelectedPanelItem = 1;
                this.HomePanel.Visibility = System.Windows.Visibility.Visible;
                this.MonitorPanel.Visibility = System.Windows.Visibility.Hidden;
                SettingPanel.Visibility = System.Windows.Visibility.Hidden;
                this.SystemPanel.Visibility = System.Windows.Visibility.Hidden;
                UpdateMainButtons();
            }
        }
        public void MonitorButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedPanelItem != 2)
            {
                if (!MaybeSaveProfiles())
                {
                    return; // User wants to save before closing? Cancel on the Save Dialog, or user tried to save and it failed.
                }
                SelectedPanelItem = 2;
                this.HomePanel.Visibility = System.Windows.Visibility.Hidden;
                this.MonitorPanel.Visibility = System.Windows.Visibility.Visible;
                SettingPanel.Visibility = System.Windows.Visibility.Hidden;
                this.SystemPanel.Visibility = System.Windows.Visibility.Hidden;
                UpdateMainButtons();
            }
        }
        /// <summary>
        /// No unsaved-changes check is needed when entering settings. The panel reloads its policy
        /// state before it is shown.
        /// </summary>
        public void SettingButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedPanelItem != 3)
            {
                SettingPanel.policyChanged();
                SelectedPanelItem = 3;
                this.HomePanel.Visibility = System.Windows.Visibility.Hidden;
                this.MonitorPanel.Visibility = System.Windows.Visibility.Hidden;
                SettingPanel.Visibility = System.Windows.Visibility.Visible;
                this.SystemPanel.Visibility = System.Windows.Visibility.Hidden;
                UpdateMainButtons();
            }
        }

        /// <summary>
        /// If settings is already showing, the click does nothing, but the global profile is still
        /// selected.
        /// </summary>
        public void ShowGlobalSettings()
        {
            SettingButton_Click(null, null);
            SettingPanel.SetSelectedProfile(LocalProfiles.Instance.GlobalSettings);
        }

        /// <summary>
        /// Works like ShowGlobalSettings but opens the given app's settings.
        /// </summary>
        public void ShowAppSetting(IMutableAppDetails app)
        {
            SettingButton_Click(null, null);
            SettingPanel.ShowApplication(app);
        }
        /// <summary>
        /// Follows the same pattern as MonitorButton_Click, for panel 4.
        /// </summary>
        public void SystemButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedPanelItem != 4)
            {
                if (!MaybeSaveProfiles())
                {
                    return; // User wants to save before closing? Cancel on the Save Dialog, or user tried to save and it failed.
                }
                SelectedPanelItem = 4;
                this.HomePanel.Visibility = System.Windows.Visibility.Hidden;
                this.MonitorPanel.Visibility = System.Windows.Visibility.Hidden;
                SettingPanel.Visibility = System.Windows.Visibility.Hidden;
                this.SystemPanel.Visibility = System.Windows.Visibility.Visible;
                UpdateMainButtons();
            }
        }

        private void buttonExit_Click(object sender, RoutedEventArgs e)
        {
            ReadyToExit();
        }
        public void ReadyToExit()
        {
            // Closes the window instead of hiding it, unlike minimizing, which only hides it.
            Close();
        }
        /// <summary>
        /// Any state other than Normal, including Minimized, goes back to Normal.
        /// </summary>
        private void buttonMaxWin_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Normal)
            {
                WindowState = WindowState.Maximized;
            }
            else
            {
                WindowState = WindowState.Normal;
            }
        }
        private void buttonMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Navigation is allowed only when policy lets the user edit options. The navigation
        /// service is resolved from the application's service provider.
        /// </summary>
        public void ShowOptionsWnd()
        {
            if (ManagedSettings.Instance.CanUserEditOptions)
            {
                PerfMonitor.Default.IsInitialized();
                INavigationService navigationService = App.ServiceProvider.GetRequiredService<INavigationService>();
                if (navigationService != null)
                {
                    navigationService.NavigateTo<GlobalSettingsViewViewModel>("");
                }
            }
            else
                MessageBox.Show("Your IT Administrator has disabled this function.", "Operation Restricted.");
        }
        private void buttonAbout_Click(object sender, RoutedEventArgs e)
        {
            AboutWnd about = new AboutWnd() { Owner = this };
            about.ShowDialog();
        }
        private void buttonSettings_Click(object sender, RoutedEventArgs e)
        {
            ShowOptionsWnd();
        }
        private void buttonHelp_Click(object sender, RoutedEventArgs e)
        {           
            LaunchHelp();
        }

        public void LaunchHelp()
        {
            // Non-modal, and a new help window opens on every call.
            var win = new helpWindow();
            win.Show();
        }

        /// <summary>
        /// A left double-click toggles maximize. A single press restores a maximized window to
        /// normal and then starts dragging; DragMove needs the left button held down.
        /// </summary>
        private void TopGridMouseDown(object sender, MouseButtonEventArgs eventArgs)
        {
            if (eventArgs.ChangedButton == MouseButton.Left)
            {
                if (eventArgs.ClickCount == 2)
                    buttonMaxWin_Click(sender, eventArgs);
                else
                {
                    if (WindowState != System.Windows.WindowState.Normal)
                    {
                        WindowState = System.Windows.WindowState.Normal;
                    }
                    DragMove();
                }
                // The banner's grid and the top bar both run this handler: one press acts once.
                eventArgs.Handled = true;
            }
        }

        /// <summary>
        /// The alert is only added to the context and is written to the database by a later save.
        /// </summary>
        public void AddAlert(Alert alert)
        {
            // The context's lock serializes adds with its auto-save. Nothing here saves the changes.
            lock (_dbContext)
            {
                _dbContext.Alert.Add(alert);
            }
        }
        internal void AddMeasurement(Measurement measurement)
        {
            // Any exception is logged and dropped, so that measurement is lost without affecting
            // the caller.
            try
            {
                // Under the context's lock, like AddAlert, so the auto-save never runs in between.
                lock (_dbContext)
                {
                    // Measurement types are matched by name, among the ones added since the last
                    // save too, so all measurements of one type share a single row.
                    MeasurementType existingMeasurementType =
                        _dbContext.MeasurementType.Local.FirstOrDefault(mt => mt.Name.Equals(measurement.Type.Name)) ??
                        _dbContext.MeasurementType.Where(mt => mt.Name.Equals(measurement.Type.Name)).FirstOrDefault();
                    if (existingMeasurementType == null)
                    {
                        _dbContext.MeasurementType.Add(measurement.Type);
                    }
                    else
                    {
                        measurement.Type = existingMeasurementType;
                    }

                    _dbContext.Measurement.Add(measurement);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error("AddMeasurement", ex);
            }
        }


        #region .Net 4 IDisposable
        /// <summary>
        /// Releases only the tray icon and the policy monitor; the other shutdown work is in
        /// OnClosed.
        /// </summary>
        public void Dispose()
        {
            NotificationIcon?.Dispose();
            _policyMonitor?.Dispose();
        }
        #endregion
        /// <summary>
        /// This link is not in use anymore.
        /// </summary>
        private void FeedbackLink(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The URL is passed to the shell unchanged, unlike OpenFeedbackEvent, which resolves
            // it against the program folder.
            Process.Start(new ProcessStartInfo(Properties.Settings.Default.FeedbackUrl) { UseShellExecute = true });
            e.Handled = true;
        }

        /// <summary>
        /// Logging can be disabled in the registry.
        /// </summary>
        private bool ShouldDisableLogging()
        {
            // A missing key or value means logging stays on. The value must be a DWORD, because
            // the cast to int throws for other kinds. Only exactly 1 disables logging; 0 or 2
            // leave it on.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Evritra\\Evritra Performance Tuner"))
            {
                object val = key?.GetValue("DisableLogging");
                if (val != null && (int)val == 1)
                {
                    return true;
                }
            }
            return false;
        }

        private void AddApplicationButton_Click(object sender, RoutedEventArgs e)
        {
            DoAddApp();
            // Marks the click handled so it does not bubble to parent elements.
            e.Handled = true;
        }

        /// <summary>
        /// Adds nothing by itself. On OK with a non-null app, it raises the add-application event,
        /// and AppSettingsEvent above adds and saves the app when it receives
        /// AddApplicationEventArgs.
        /// </summary>
        public void DoAddApp()
        {
            AddAPPWnd addAppDialog = new AddAPPWnd();
            addAppDialog.Owner = this;
            if (addAppDialog.ShowDialog() == true)
            {
                IMutableAppDetails newApp = addAppDialog.NewApp;
                if (newApp != null)
                {
                    EventManagerService.RaiseAddApplication(this, new AddApplicationEventArgs(newApp));
                }
            }
        }

        private void MainW_ContentRendered(object sender, EventArgs e)
        {
            // Loaded from the pack URI in the application's resources after the first render.
            this.Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Resources/main_red.png", UriKind.RelativeOrAbsolute));
        }
    }
}
