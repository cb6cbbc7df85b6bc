/*
 * Backs an options window that shows and edits the optimization switches, alert thresholds, update
 * and profile check intervals and launch at startup. The constructor loads current values from
 * ManagedSettings and the application settings, and refreshOptions fills the checkboxes and radio
 * buttons, disabling any whose value a policy fixes. Saving writes the controls back, persists the
 * settings, updates the Run registry value, tells the Optimizer to reload, then closes through
 * Exit. policyChanged either closes the window or reloads the controls, and ProfilesRead offers
 * any newer profiles to the user.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Reflection;
using Microsoft.Win32;
using Tuner.Optimization;

namespace Tuner
{
    /// <summary>
    /// Interaction logic for Options.xaml
    /// </summary>
    /// 
    public partial class Options : Window, IRespondToPolicy, IUpdateHandler
    {
        public Options()
        {
            // Exit removes this window from PolicyListeners, so the window should be closed
            // through Exit for the registration to be undone.
            MainWindow.GetMainWindow().PolicyListeners.Add(this);

            InitializeComponent();
            // The master switch is set before refreshOptions because refreshOptions reads its
            // checked state to decide whether the individual optimization boxes are enabled.
            enableOptimization.IsChecked = ManagedSettings.Instance.ActiveOptimization;
            enableOptimization.IsEnabled = !ManagedSettings.Instance.HasPolicyActiveOptimization;
            refreshOptions();
            enableAlerts.IsChecked = Tuner.Properties.Settings.Default.EnableAlerts;
            // Each threshold box is followed by its time box. buttonSave_Click reads all twelve
            // back as ints.
            Controls.CustomComboBox.FillAlertBoxes(TotalCPUcomboBox, TotalCPUcTimeComboBox, SingleProcessComboBox, SingleProcessTimeComboBox,
                MemoryComboBox, MemoryTimeComboBox, HDDComboBox, HDDTimeComboBox,
                GraphicsComboBox, GraphicsTimeComboBox, NetComboBox, NetTimeComboBox);
        }

        public void Exit()
        {
            MainWindow.GetMainWindow().PolicyListeners.Remove(this);

            // Onloaded made the owner ignore mouse input, and this restores it before closing.
            if (Owner != null) {
                Owner.IsHitTestVisible = true;
            }

            Close();
        }

        #region Event Handlers

        /// <summary>
        /// The order matters: ManagedSettings flags, alert values and update intervals are stored,
        /// then the application settings are saved and the Run value updated. The optimizer is told
        /// last, so it reads the values stored above.
        /// </summary>
        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) checkbox counts as false here and throughout this method.
            ManagedSettings.Instance.ActiveOptimization = enableOptimization.IsChecked == true;
            ManagedSettings.Instance.VisualOptimization = opt_visual.IsChecked == true;
            ManagedSettings.Instance.GraphicsOptimization = opt_gfx.IsChecked == true;
            ManagedSettings.Instance.BIOSOptimization = opt_bios.IsChecked == true;
            ManagedSettings.Instance.PowerOptimization = opt_power.IsChecked == true;
            ManagedSettings.Instance.AffinityOptimization =  opt_aff.IsChecked == true;
            ManagedSettings.Instance.PriorityOptimization = opt_priority.IsChecked == true;
            ManagedSettings.Instance.OptimizeForeground = foregroundOptimization.IsChecked == true;
            ManagedSettings.Instance.RunAtStartup = startupLaunch.IsChecked == true;

            MainWindow.UpdateRunAtStartupKey();
            Tuner.Properties.Settings.Default.EnableAlerts = enableAlerts.IsChecked == true;
            // Each cast expects the selected item to be a boxed int. With no selection, the stored
            // threshold or span keeps its previous value.
            if (TotalCPUcomboBox.SelectedItem != null) {
                Tuner.Properties.Settings.Default.CPUUsageThres = (int)TotalCPUcomboBox.SelectedItem;
            }
            if (TotalCPUcTimeComboBox.SelectedItem != null) {
                Tuner.Properties.Settings.Default.CPUUsageSpan = (int)TotalCPUcTimeComboBox.SelectedItem;
            }
            if (SingleProcessComboBox.SelectedItem != null) {
                Tuner.Properties.Settings.Default.SingleCoreUsageThres = (int)SingleProcessComboBox.SelectedItem;
            }
            if (SingleProcessTimeComboBox.SelectedItem != null) {
                Tuner.Properties.Settings.Default.SingleCoreUsageSpan = (int)SingleProcessTimeComboBox.SelectedItem;
            }
            if (MemoryComboBox.SelectedItem != null) {
                Tuner.Properties.Settings.Default.RAMUsageThres = (int)MemoryComboBox.SelectedItem;
            }
            if (MemoryTimeComboBox.SelectedItem != null) {
                Tuner.Properties.Settings.Default.RAMUsageSpan = (int)MemoryTimeComboBox.SelectedItem;
            }
            if (HDDComboBox.SelectedItem != null) {
                Tuner.Properties.Settings.Default.StorUsageThres = (int)HDDComboBox.SelectedItem;
            }
            if (HDDTimeComboBox.SelectedItem != null) {
                Tuner.Properties.Settings.Default.StorUsageSpan = (int)HDDTimeComboBox.SelectedItem;
            }
            if (GraphicsComboBox.SelectedItem != null) {
                Tuner.Properties.Settings.Default.GPUUsageThres = (int)GraphicsComboBox.SelectedItem;
            }
            if (GraphicsTimeComboBox.SelectedItem != null) {
                Tuner.Properties.Settings.Default.GPUUsageSpan = (int)GraphicsTimeComboBox.SelectedItem;
            }
            if (NetComboBox.SelectedItem != null) {
Tuner.Properties.Settings.Default.NetworkUsageThres = (int)NetComboBox.SelectedItem;
                }
            if (NetTimeComboBox.SelectedItem != null) {
                Tuner.Properties.Settings.Default.NetworkUsageSpan = (int)NetTimeComboBox.SelectedItem;
            }
			
            // Radio buttons map to days between checks: Never 0, Daily 1, Weekly 7, Monthly 30. If
            // none is checked, UpdateCheck keeps its stored value.
            if (UCheck_Never.IsChecked == true)
                ManagedSettings.Instance.UpdateCheck = 0;
            else if (UCheck_Daily.IsChecked == true)
                ManagedSettings.Instance.UpdateCheck = 1;
            else if (UCheck_Weekly.IsChecked == true)
                ManagedSettings.Instance.UpdateCheck = 7;
            else if (UCheck_Monthly.IsChecked == true)
                ManagedSettings.Instance.UpdateCheck = 30;

            // Profile updates use the same day mapping.
            if (ProfileCheck_Never.IsChecked == true) {
                ManagedSettings.Instance.UpdateProfiles = 0;
            } else if (ProfileCheck_Daily.IsChecked == true) {
                ManagedSettings.Instance.UpdateProfiles = 1;
            } else if (ProfileCheck_Weekly.IsChecked == true) {
                ManagedSettings.Instance.UpdateProfiles = 7;
            } else if (ProfileCheck_Monthly.IsChecked == true) {
                ManagedSettings.Instance.UpdateProfiles = 30;
            }

            // Save UI settings
            Tuner.Properties.Settings.Default.Save();

            // Run at startup
            try
            {
                // The key is opened writable under the current user, so only this user's logon is
                // affected. Any exception while opening or writing it is caught by the empty
                // catch, and the window still closes.
                RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                // The Run value is written or deleted only when its presence differs from the
                // checkbox. It holds the program's path.
                if (key != null) {
                    using (key)
                    {
                        bool isSet = (key.GetValue("EvritraPerformanceTuner") != null);

                        if (startupLaunch.IsChecked == true && !isSet)
                        {
                            key.SetValue("EvritraPerformanceTuner", Environment.ProcessPath, RegistryValueKind.String);
                        }
                        else if (startupLaunch.IsChecked != true && isSet)
                        {
                            key.DeleteValue("EvritraPerformanceTuner");
                        }
                    }
                }
            } 
            catch { }

			// Notify optimizer config has changed...
            Optimizer.GetInstance().UpdateSettings();

            Exit();
        }

        /// <summary>
        /// refreshOptions disables this button when a policy fixes the app update interval at 0.
        /// </summary>
        private void buttonUpdate_Click(object sender, RoutedEventArgs e)
        {
            UpdateManager.Instance.CheckForAppUpdate(true);
        }


        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Exit();
        }

        /// <summary>
        /// DragMove requires the left button to be held, so presses of other buttons are ignored.
        /// </summary>
        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        /// <summary>
        /// This blocks mouse input to the owner while this window is open, and Exit turns it back
        /// on.
        /// </summary>
        private void Onloaded(object sender, RoutedEventArgs e)
        {
            if (Owner != null) {
                Owner.IsHitTestVisible = false;
            }

            cancelButton.Focus();

        }

        private void OnExitButton(object sender, RoutedEventArgs e)
        {
            this.Exit();
        }

        private void enableOptimization_Checked(object sender, RoutedEventArgs e)
        {
            refreshOptions();
        }

        /// <summary>
        /// Reloads every control from ManagedSettings and decides which ones the user may change. A
        /// control is disabled when a policy fixes its value, while checkNow and profileCheckNow
        /// are disabled only when a policy fixes the interval at 0. The individual optimization
        /// boxes also stay disabled while enableOptimization is unchecked, whatever the policy
        /// says.
        /// </summary>
        private void refreshOptions() {
            int updateCheck = ManagedSettings.Instance.UpdateCheck;
            int updateProfiles = ManagedSettings.Instance.UpdateProfiles;
            bool policyProfiles = ManagedSettings.Instance.HasPolicyUpdateProfiles;
            bool policyUpdate = ManagedSettings.Instance.HasPolicyUpdateCheck;

            if (policyUpdate && updateCheck == 0)
            {
                checkNow.IsEnabled = false;
            }
            else
            {
                checkNow.IsEnabled = true;
            }

            if (policyProfiles && updateProfiles == 0)
            {
                profileCheckNow.IsEnabled = false;
            } else
            {
                profileCheckNow.IsEnabled = true;
            }

            // The four update radio buttons are cleared first, so a stored interval such as 14,
            // which matches no case below, leaves none of them selected.
            UCheck_Never.IsChecked = UCheck_Daily.IsChecked = UCheck_Weekly.IsChecked = UCheck_Monthly.IsChecked = false;

            startupLaunch.IsEnabled = true;
            startupLaunch.IsChecked = false;

            UCheck_Never.IsEnabled = !policyUpdate;
            UCheck_Daily.IsEnabled = !policyUpdate;
            UCheck_Weekly.IsEnabled = !policyUpdate;
            UCheck_Monthly.IsEnabled = !policyUpdate;

            ProfileCheck_Never.IsEnabled = !policyProfiles;
            ProfileCheck_Daily.IsEnabled = !policyProfiles;
            ProfileCheck_Weekly.IsEnabled = !policyProfiles;
            ProfileCheck_Monthly.IsEnabled = !policyProfiles;

            switch (updateCheck)
            {
                case 0:
                    UCheck_Never.IsChecked = true;
                    break;
                case 1:
                    UCheck_Daily.IsChecked = true;
                    break;
                case 7:
                    UCheck_Weekly.IsChecked = true;
                    break;
                case 30:
                    UCheck_Monthly.IsChecked = true;
                    break;
            }

            switch (updateProfiles)
            {
                case 0:
                    ProfileCheck_Never.IsChecked = true;
                    break;
                case 1:
                    ProfileCheck_Daily.IsChecked = true;
                    break;
                case 7:
                    ProfileCheck_Weekly.IsChecked = true;
                    break;
                case 30:
                    ProfileCheck_Monthly.IsChecked = true;
                    break;
            }

            opt_aff.IsChecked = ManagedSettings.Instance.AffinityOptimization;
            opt_bios.IsChecked = ManagedSettings.Instance.BIOSOptimization;
            opt_gfx.IsChecked = ManagedSettings.Instance.GraphicsOptimization;
            opt_power.IsChecked = ManagedSettings.Instance.PowerOptimization;
            opt_priority.IsChecked = ManagedSettings.Instance.PriorityOptimization;
            opt_visual.IsChecked = ManagedSettings.Instance.VisualOptimization;
            opt_aff.IsChecked = ManagedSettings.Instance.AffinityOptimization;
            foregroundOptimization.IsChecked = ManagedSettings.Instance.OptimizeForeground;
            startupLaunch.IsChecked = ManagedSettings.Instance.RunAtStartup;
            startupLaunch.IsEnabled = !ManagedSettings.Instance.HasPolicyRunAtStartup;

            // This reads the checkbox rather than ManagedSettings, so toggling it before saving
            // enables or disables the boxes at once. The Checked and Unchecked handlers call this
            // method for that reason.
            if (enableOptimization.IsChecked == true)
            {
                opt_aff.IsEnabled = !ManagedSettings.Instance.HasPolicyAffinityOptimization;
                opt_bios.IsEnabled = !ManagedSettings.Instance.HasPolicyBIOSOptimization;
                opt_gfx.IsEnabled = !ManagedSettings.Instance.HasPolicyGraphicsOptimization;
                opt_power.IsEnabled = !ManagedSettings.Instance.HasPolicyPowerOptimization;
                opt_priority.IsEnabled = !ManagedSettings.Instance.HasPolicyPriorityOptimization;
                opt_visual.IsEnabled = !ManagedSettings.Instance.HasPolicyVisualOptimization;
                foregroundOptimization.IsEnabled = !ManagedSettings.Instance.HasPolicyOptimizeForeground;
            } else
            {
                opt_aff.IsEnabled = false;
                opt_bios.IsEnabled = false;
                opt_gfx.IsEnabled = false;
                opt_power.IsEnabled = false;
                opt_priority.IsEnabled = false;
                opt_visual.IsEnabled = false;
                foregroundOptimization.IsEnabled = false;

            }
        }

        private void enableOptimization_Unchecked(object sender, RoutedEventArgs e)
        {
            refreshOptions();
        }

        /// <summary>
        /// If policy no longer allows editing, the window closes without saving. Otherwise the
        /// master switch and every control are reloaded, which discards unsaved edits.
        /// </summary>
        public void policyChanged()
        {
            if (!ManagedSettings.Instance.CanUserEditOptions)
            {
                // Close the window. 
                Exit();
            } else
            {
                enableOptimization.IsChecked = ManagedSettings.Instance.ActiveOptimization;
                enableOptimization.IsEnabled = !ManagedSettings.Instance.HasPolicyActiveOptimization;
                refreshOptions();
            }
        }

        private void profileCheckNow_Click(object sender, RoutedEventArgs e)
        {
            // This window is passed along with the title and the message text used for the check.
            UpdateManager.Instance.CheckForProfileUpdate(this, true, "Update Profiles", "Checking for profile updates...");
        }

        /// <summary>
        /// An update is offered only when the profiles are newer than the local timestamp. A null
        /// result or an equal or older timestamp reports that profiles are up to date. On OK the
        /// local profiles are replaced and saved, and on Cancel nothing changes.
        /// </summary>
        public void ProfilesRead(Profiles profiles) {

            if (profiles != null
                && profiles.Timestamp > Settings.LocalProfiles.Instance.GetProfileTimestamp())
            {

                MessageBoxResult res =  MessageBox.Show("A profile update is available.  Would you like to update now?",
                        "Profile Update", MessageBoxButton.OKCancel, MessageBoxImage.Question);

                if (res == MessageBoxResult.OK)
                {

                    Settings.LocalProfiles.Instance.SetApps(profiles);
                    Settings.LocalProfiles.Instance.Save();
                }
            }
            else
            {
                MessageBox.Show(this, "Your profiles are up to date.", "Profile Update", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        #endregion
    }
}
