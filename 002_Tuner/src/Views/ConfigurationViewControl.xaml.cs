/*
 * A WPF settings panel that copies ManagedSettings values into checkboxes and radio buttons, lets
 * the user change them, and writes them back when Save is clicked. refreshOptions reads each
 * setting together with its policy flag, sets the checked state, and disables or freezes any
 * control whose value a policy fixes. It runs at construction, whenever the master optimization
 * checkbox toggles, and from policyChanged. Saving writes the settings, applies the theme, syncs
 * the current user's Run registry value, tells the Optimizer to reload, and then confirms in a
 * modal dialog. The profile check passes this control to UpdateManager as the handler, and
 * ProfilesRead offers to apply a newer profile set.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Tuner.Common;
using Tuner.Events;
using Tuner.Optimization;
using Tuner.Settings;
using Tuner.Windows;

namespace Tuner.Views
{
    /// <summary>
    /// Interaction logic for ConfigurationViewControl.xaml
    /// </summary>
    public partial class ConfigurationViewControl : UserControl, IRespondToPolicy, IUpdateHandler
    {
        /// <summary>
        /// Sets the master optimization checkbox before refreshOptions runs, because refreshOptions
        /// reads enableOptimization.IsChecked to decide whether the sub-option checkboxes accept
        /// clicks.
        /// </summary>
        public ConfigurationViewControl()
        {
            InitializeComponent();
            enableOptimization.IsChecked = ManagedSettings.Instance.ActiveOptimization;
            // When a policy sets ActiveOptimization, the master checkbox shows the enforced value
            // but cannot be changed.
            enableOptimization.IsEnabled = !ManagedSettings.Instance.HasPolicyActiveOptimization;
            refreshOptions();
        }

        private void buttonUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Marks the check as interactive, unlike checks that run in the background.
            UpdateManager.Instance.CheckForAppUpdate(interactive: true);
        }

        private void profileCheckNow_Click(object sender, RoutedEventArgs e)
        {
            // Passes this control as the update handler, together with a dialog title and a
            // progress message.
            UpdateManager.Instance.CheckForProfileUpdate(this, true, "Update Profiles", "Checking for profile updates...");
        }

        private void enableOptimization_Checked(object sender, RoutedEventArgs e)
        {
            refreshOptions();
        }

        /// <summary>
        /// Rebuilds every control's checked and enabled state from ManagedSettings, so calling it
        /// repeatedly is harmless.
        /// </summary>
        private void refreshOptions()
        {
            //Update Checker	
            int updateChecker = ManagedSettings.Instance.UpdateCheck;
            int updateProfiles = ManagedSettings.Instance.UpdateProfiles;
            bool profilePolicy = ManagedSettings.Instance.HasPolicyUpdateProfiles;
            bool updatePolicy = ManagedSettings.Instance.HasPolicyUpdateCheck;

            // The manual check is blocked only when a policy forces the interval to 0 (never). A
            // policy that enforces a daily interval, for example, still leaves Check Now usable.
            if (updatePolicy && updateChecker == 0)
            {
                checkNow.IsEnabled = false;
            }
            else
            {
                checkNow.IsEnabled = true;
            }

            if (profilePolicy && updateProfiles == 0)
            {
                profileCheckNow.IsEnabled = false;
            }
            else
            {
                profileCheckNow.IsEnabled = true;
            }

            

            //Update Options
            this.UCheck_Never.IsChecked = false;
            // All four update radios are cleared first, so only the branch chosen by the switch
            // below ends up checked. A stored value outside 0/1/7/30 leaves the whole group
            // unchecked.
            UCheck_Daily.IsChecked = false;
            this.UCheck_Weekly.IsChecked = false;
            UCheck_Monthly.IsChecked = false;


            //Startup Options
            startupLaunch.IsEnabled = true;
            // These are placeholder values that the assignments further down overwrite with the
            // stored setting and its policy flag.
            startupLaunch.IsChecked = false;

            //Update options disabling
            UCheck_Never.IsEnabled = !updatePolicy;
            // A policy on the update interval locks the whole radio group, not just the chosen
            // option.
            UCheck_Daily.IsEnabled = !updatePolicy;
            UCheck_Weekly.IsEnabled = !updatePolicy;
            UCheck_Monthly.IsEnabled = !updatePolicy;

            ProfileCheck_Never.IsEnabled = !profilePolicy;
            ProfileCheck_Daily.IsEnabled = !profilePolicy;
            ProfileCheck_Weekly.IsEnabled = !profilePolicy;
            ProfileCheck_Monthly.IsEnabled = !profilePolicy;


            // The stored value is a number of days: 0 means never, 1 daily, 7 weekly and 30
            // monthly. For example, UpdateCheck = 7 selects UCheck_Weekly.
            switch (updateChecker)
            {

                case 0:
                    this.UCheck_Never.IsChecked = true;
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

            // Uses the same day mapping as the update checker. Any other value sets none of the
            // profile radios here.
            switch (updateProfiles)
            {
                case 0:
                    this.ProfileCheck_Never.IsChecked = true;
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
            


            // Sub-options are frozen through IsHitTestVisible rather than IsEnabled, so they still
            // display their stored state but ignore clicks. PreviewKeyDown also blocks keyboard
            // toggling. With the master box on, for example, opt_bios is frozen only if
            // HasPolicyBIOSOptimization is true.
            if (enableOptimization.IsChecked == true)
            {
                opt_aff.IsHitTestVisible = !ManagedSettings.Instance.HasPolicyAffinityOptimization;
                opt_bios.IsHitTestVisible = !ManagedSettings.Instance.HasPolicyBIOSOptimization;
                opt_gfx.IsHitTestVisible = !ManagedSettings.Instance.HasPolicyGraphicsOptimization;
                opt_power.IsHitTestVisible = !ManagedSettings.Instance.HasPolicyPowerOptimization;
                opt_priority.IsHitTestVisible = !ManagedSettings.Instance.HasPolicyPriorityOptimization;
                opt_visual.IsHitTestVisible = !ManagedSettings.Instance.HasPolicyVisualOptimization;
                foregroundOptimization.IsHitTestVisible = !ManagedSettings.Instance.HasPolicyOptimizeForeground;
            }
            else
            {
                // With the master optimization off, every sub-option is frozen whatever its policy
                // says.
                opt_aff.IsHitTestVisible = false;
                opt_bios.IsHitTestVisible = false;
                opt_gfx.IsHitTestVisible = false;
                opt_power.IsHitTestVisible = false;
                opt_priority.IsHitTestVisible = false;
                opt_visual.IsHitTestVisible = false;
                foregroundOptimization.IsHitTestVisible = false;
            }

            // The theme radios are refreshed along with the other options.
            LoadThemeColorInfo();

        }


        private void enableOptimization_Unchecked(object sender, RoutedEventArgs e)
        {
            refreshOptions();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// GetValueOrDefault turns a null (indeterminate) checkbox into false before the value is
        /// stored.
        /// </summary>
        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            //launch settings
            ManagedSettings.Instance.ActiveOptimization =   enableOptimization.IsChecked.GetValueOrDefault();
            ManagedSettings.Instance.VisualOptimization = opt_visual.IsChecked.GetValueOrDefault();
            ManagedSettings.Instance.GraphicsOptimization = opt_gfx.IsChecked.GetValueOrDefault();
            ManagedSettings.Instance.BIOSOptimization = opt_bios.IsChecked.GetValueOrDefault();
            ManagedSettings.Instance.PowerOptimization = opt_power.IsChecked.GetValueOrDefault();
            ManagedSettings.Instance.AffinityOptimization = opt_aff.IsChecked.GetValueOrDefault();
            ManagedSettings.Instance.PriorityOptimization = opt_priority.IsChecked.GetValueOrDefault();
            ManagedSettings.Instance.OptimizeForeground = foregroundOptimization.IsChecked.GetValueOrDefault();
            ManagedSettings.Instance.RunAtStartup = startupLaunch.IsChecked.GetValueOrDefault();

            // Theme and startup are handled after RunAtStartup and the optimization flags have
            // been assigned above.
            SaveThemeColorInfo();
            MainWindow.UpdateRunAtStartupKey();

            //update checker
            if (UCheck_Never.IsChecked.GetValueOrDefault())
                ManagedSettings.Instance.UpdateCheck = 0;
            else if (UCheck_Daily.IsChecked.GetValueOrDefault())
                ManagedSettings.Instance.UpdateCheck = 1;
            else if (UCheck_Weekly.IsChecked.GetValueOrDefault())
                ManagedSettings.Instance.UpdateCheck = 7;
            else if (UCheck_Monthly.IsChecked.GetValueOrDefault())
                ManagedSettings.Instance.UpdateCheck = 30;

            //profile update frequency
            if (ProfileCheck_Never.IsChecked.GetValueOrDefault())
            {
                // Each chain stops at the first checked radio. If none is checked, no branch runs
                // and the setting keeps its previous value, which also holds for the UpdateCheck
                // chain above.
                ManagedSettings.Instance.UpdateProfiles = 0;
            }
            else if (ProfileCheck_Daily.IsChecked.GetValueOrDefault())
            {
                ManagedSettings.Instance.UpdateProfiles = 1;
            }
            else if (ProfileCheck_Weekly.IsChecked.GetValueOrDefault())
            {
                ManagedSettings.Instance.UpdateProfiles = 7;
            }
            else if (ProfileCheck_Monthly.IsChecked.GetValueOrDefault())
            {
                ManagedSettings.Instance.UpdateProfiles = 30;
            }

            //startup settings -> hkcu\...\runatstartup

            try
            {
                // Opens the current user's Run key for writing. If the key is missing, OpenSubKey
                // returns null and nothing is changed. The empty catch swallows registry errors,
                // so the rest of the save still runs.
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", writable: true))
                {
                    if (key != null)
                    {
                        // The existence check means a value is written only when it is absent and
                        // deleted only when it is present. DeleteValue on a missing value would
                        // throw.
                        bool exists = key.GetValue("EvritraPerformanceTuner") != null;
                        if (startupLaunch.IsChecked.GetValueOrDefault() && !exists)
                        {
                            // The entry stores the path of the program, so the launch
                            // at sign-in follows wherever the program currently lives.
                            key.SetValue("EvritraPerformanceTuner", Environment.ProcessPath, Microsoft.Win32.RegistryValueKind.String);
                        }
                        else if (!startupLaunch.IsChecked.GetValueOrDefault() && exists)
                        {
                            key.DeleteValue("EvritraPerformanceTuner");
                        }
                    }
                }
            }
            catch { }


            // Runs after every setting above has been assigned, so the optimizer sees the new
            // values.
            Optimizer.GetInstance().UpdateSettings();

            GenericModalWindow dialog = new GenericModalWindow(
              "All changes have been saved",
              "Your settings have been saved successfully.",
              new GenericModalWindow.ModalResult[] {
                        GenericModalWindow.ModalResult.Continue});

            // Owning the dialog to the main window keeps it modal on top of that window.
            dialog.Owner = System.Windows.Application.Current.MainWindow;
            dialog.ShowDialog();
        }

    

        public void policyChanged()
        {
            // When the user may not edit options, the controls are left as they are.
            if (!ManagedSettings.Instance.CanUserEditOptions)
            {
                // Parent Windows should handle this!
                return;
            }

            refreshOptions();
        }

        public void ProfilesRead(Profiles profiles)
        {
            // An update is offered only for a non-null profile set whose timestamp is strictly
            // newer than the local one. A null result, or equal timestamps, takes the "up to date"
            // branch instead.
            if ((profiles != null) && (profiles.Timestamp > LocalProfiles.Instance.GetProfileTimestamp()))
            {
                GenericModalWindow dialog = new GenericModalWindow(
              "Profile Update",
              "A profile update is available.  Would you like to update now?",
              new GenericModalWindow.ModalResult[] {
                        GenericModalWindow.ModalResult.Cancel,
                        GenericModalWindow.ModalResult.OK });

                dialog.Owner = System.Windows.Application.Current.MainWindow;
                if (dialog.ShowDialog() == true)
                {
                    // Profiles are replaced and saved only when the user confirms (ShowDialog
                    // returns true). Cancel leaves the local profiles untouched.
                    LocalProfiles.Instance.UpdateProfiles(profiles);
                    LocalProfiles.Instance.Save();
                }
            }
            else
            {
                GenericModalWindow dialog = new GenericModalWindow(
              "Profile Update",
              "Your profiles are up to date.",
              new GenericModalWindow.ModalResult[] {
                        GenericModalWindow.ModalResult.OK});

                dialog.Owner = System.Windows.Application.Current.MainWindow;
                dialog.ShowDialog();
            }

        }

        private void LoadThemeColorInfo()
        {
            // ThemeColor 1 selects dark and 2 selects light. Any other value, including the 3
            // written for the system theme, selects the system option.
            if (ManagedSettings.Instance.ThemeColor == 1)
            {
                DarkTheme.IsChecked = true;
            }
            else if (ManagedSettings.Instance.ThemeColor == 2)
            {
                LightTheme.IsChecked = true;
            }
            else
            {
                SystemTheme.IsChecked = true;
            }
        }

        private void SaveThemeColorInfo()
        {
            // The system choice is stored as 3, but the event raised here always carries a
            // concrete dark or light URI. It is resolved from the current system theme at the
            // moment of saving.
            if (DarkTheme.IsChecked.Value)
            {
                ManagedSettings.Instance.ThemeColor = 1;
                EventManagerService.RaiseThemeChange(this, new ThemeEventArgs(Theme.Instance.DarkThemeUri));
            }
            else if (LightTheme.IsChecked.Value)
            {
                ManagedSettings.Instance.ThemeColor = 2;
                EventManagerService.RaiseThemeChange(this, new ThemeEventArgs(Theme.Instance.LightThemeUri));
            }
            else
            {
                ManagedSettings.Instance.ThemeColor = 3;
                if(Theme.IsSystemThemeDark())
                    EventManagerService.RaiseThemeChange(this, new ThemeEventArgs(Theme.Instance.DarkThemeUri));
                else
                    EventManagerService.RaiseThemeChange(this, new ThemeEventArgs(Theme.Instance.LightThemeUri));
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }

        // Disable checkbox toggle via Enter or Spacebar
        private void PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The handler expects a CheckBox sender. Any other sender type would make this cast
            // throw.
            CheckBox toggleButton = (CheckBox)sender;

            // Pairs with the IsHitTestVisible freezing in refreshOptions, so a frozen checkbox
            // cannot be toggled by Enter or Space either.
            if (!toggleButton.IsHitTestVisible)
            {
                if (e.Key == Key.Return || e.Key == Key.Space)
                {
                    e.Handled = true;
                }
            }
        }

        private void UserControlGenericName_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Checks the control's own Visibility property, not the event's new value.
            if(this.Visibility == Visibility.Visible)
            {
                // The work is queued on the dispatcher at Render priority instead of running
                // inline, so text scaling and focus happen after the visibility change has been
                // processed.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Tuner.Common.TextScaleFactor.ScaleTransformTextBlocks(this);
                    Keyboard.Focus(startupLaunch);
                }), System.Windows.Threading.DispatcherPriority.Render);
            }
        }
    }
}
