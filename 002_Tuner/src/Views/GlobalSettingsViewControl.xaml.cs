using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Tuner.Common;
using Tuner.Events;
using Tuner.Optimization;
using Tuner.Settings;
using Tuner.Views;
using Microsoft.Extensions.DependencyInjection;
using Tuner.Windows;
using Tuner.ViewModels;
using Tuner.Properties;

namespace Tuner.Views
{
    /// <summary>
    /// Interaction logic for GlobalSettingsViewControl.xaml
    /// </summary>
    public partial class GlobalSettingsViewControl : UserControl
    {
        /// <summary>
        /// One model instance is shared by all four editors and the DataContext, so an edit in any
        /// tab lands in the same profile.
        /// </summary>
        private readonly EditorModel _model = new EditorModel();
   
        public GlobalSettingsViewControl()
        {
            InitializeComponent();
            SetGlobalSettings();
            EventManagerService.ChangeSystemFontSizeEvent += ChangeSystemFontSizeEvent;
        }

        private void SetGlobalSettings()
        {
            ProfileNode newNode = new ProfileNode();
            newNode.IsGlobal = true;
            newNode.Label = Properties.Resources.GlobalSettings;
            newNode.Profile = LocalProfiles.Instance.GlobalSettings;
            // Shows the plan that is active in the system rather than the one stored in the
            // profile, so the power tab opens on the real current plan.
            newNode.Profile.PowerScheme = PowerSettings.Instance.GetActivePowerSchemeGuid();        

            // The values are copied into the shared _model through SetSelection instead of
            // replacing it, so the editors and DataContext keep the same instance.
            EditorModel model = new EditorModel();
            model.IsGlobal = newNode.IsGlobal;
            model.Profile = newNode.Profile;
            SetSelection(model);
            PowerEditor.Model = _model;
            BIOSEditor.Model = _model;
            VisualFXEditor.Model = _model;
            GraphicsEditor.Model = _model;
            ActivateTab();
            DataContext = _model;            
        }

        private void ChangeSystemFontSizeEvent(object sender, double e)
        {
            // Ensure that the font scaling changes are applied everywhere.
            TextScaleFactor.ScaleTransformTextBlocks(this);
        }

        private void ActivateTab()
        {
            // GetRequiredService throws if the view model is not registered.
            var vm = App.ServiceProvider.GetRequiredService<GlobalSettingsViewViewModel>();
            // The cases follow the tab order in the XAML (Power, Visual Effects, Graphics, BIOS);
            // an unknown or null value opens the power tab.
            switch (vm.ActivateView)
            {
                case "PowerManagement":
                    EditorTabs.SelectedIndex = 0;
                    break;
                case "VisualEffects":
                    EditorTabs.SelectedIndex = 1;
                    break;
                case "Graphics":
                    EditorTabs.SelectedIndex = 2;
                    break;
                case "Bios":
                    EditorTabs.SelectedIndex = 3;
                    break;
                default:
                    EditorTabs.SelectedIndex = 0;
                    break;
            }
        }

        public void SetSelection(EditorModel model)
        {
            // Fields are copied onto the existing instance; replacing _model would leave the
            // editors and DataContext pointing at the old object.
            _model.IsGlobal = model.IsGlobal;
            _model.App = model.App;
            _model.Profile = model.Profile;
        }

        private void DiscardChanges_Click(object sender, RoutedEventArgs e)
        {
            _model.Profile.ResetChanges();
            // ResetChanges may restore a stored plan, so the active system plan is read again to
            // keep the power tab in step with the machine.
            _model.Profile.PowerScheme = PowerSettings.Instance.GetActivePowerSchemeGuid();
            SetSelection(_model);
            // No unsaved changes pending => Flag is set false
            PowerEditor._userIsEditing = false;
        }

        private void SaveProfileChanges_Click(object sender, RoutedEventArgs e)
        {
            // Changes are committed to the profile before the profile store is written; in the
            // other order the file would lack the edits.
            _model.Profile.SaveChanges();
            LocalProfiles.Instance.Save();
            // Prepare the message box.
            var dialog = new GenericModalWindow("All changes have been saved", "Your settings have been saved successfully.", GenericModalWindow.ModalResult.Continue);
            // Ensures the message box is on top of main window.
            dialog.Owner = Application.Current.MainWindow;
            // ShowDialog blocks, so nothing below runs until the user closes the confirmation
            // window.
            dialog.ShowDialog();
            // Check if the user selected a different power plan, if so, make that active.
            if (_model.Profile.PowerScheme != Guid.Empty)
            {
                PowerSettings.Instance.SetActivePowerSchemeGuid(_model.Profile.PowerScheme);
            }
            BIOSEditor.ApplySettings();
            // Changes are saved => No user editing any more
            PowerEditor._userIsEditing = false;
        }

        private void MenuItem_Reset_Profile(object sender, RoutedEventArgs e)
        {
            var dlg = new UpdateProfilesDialog();
            dlg.DialogTitle = "Restore Profiles";
            dlg.Owner = Window.GetWindow(this);
            if (dlg.ShowDialog() == true)
            {
                // The global profile was replaced, so the page shows the restored one.
                SetGlobalSettings();
            }
        }

        private void MenuItem_Import_Profile(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Import Profiles",
                Multiselect = false,
                Filter = "Profiles (*.lpp)|*.lpp|All files (*.*)|*.*",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
            };

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    Profiles importedProfiles = ProfileReader.ReadProfiles(openFileDialog.FileName);
                    // A null result and a thrown exception both show the same import error.
                    if (importedProfiles != null)
                    {
                        var importDlg = new ImportDialog(importedProfiles);
                        importDlg.Owner = Window.GetWindow(this);
                        importDlg.ShowDialog();
                    }
                    else
                    {
                        MessageBox.Show(Properties.Resources.ErrorImportingProfiles, Properties.Resources.MainTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                catch (Exception)
                {
                    // Handle any errors that may have occurred while reading the file
                    MessageBox.Show(Properties.Resources.ErrorImportingProfiles, Properties.Resources.MainTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void MenuItem_Export_Profile(object sender, RoutedEventArgs e)
        {
            var exportDlg = new ExportDialog();
            exportDlg.Owner = Window.GetWindow(this);
            // Unlike the other dialogs this one is modeless, and the click is marked handled so it
            // goes no further up the tree.
            exportDlg.Show();
            e.Handled = true;
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {

            Button button = sender as Button;
            // A context menu normally opens only on right-click; this opens it on a left-click,
            // placed below the button.
            if (button != null && button.ContextMenu != null)
            {
                // Show the ContextMenu
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                button.ContextMenu.IsOpen = true;
            }

        }

        private void BIOSEditor_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void UserControlGenericName_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (Visibility == Visibility.Visible)
            {
                // Refresh global settings on load setting tab to global settings
                SetGlobalSettings();
                // Synchronize current selected power plan
                if (_model?.Profile != null)
                {
                    _model.Profile.PowerScheme = PowerSettings.Instance.GetActivePowerSchemeGuid();
                }

                // Render priority defers scaling and focus until the newly shown controls are laid
                // out.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Ensure that the font scaling changes are applied---all controls.
                    TextScaleFactor.ScaleTransformTextBlocks(this);
                    Keyboard.Focus(FirstFocus);
                }), System.Windows.Threading.DispatcherPriority.Render);
            }
        }

        /// <summary>
        /// Marking the press as handled stops the tab from being selected on mouse-down; the switch
        /// happens on release in TabItem_MouseUp.
        /// </summary>
        private void TabItem_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Get the TabItem that was clicked
            var clickedTabItem = sender as TabItem;
            if (clickedTabItem != null && !clickedTabItem.IsSelected)
            {
                // The tab is not selected, so we prevent the click from being handled, thus preventing the tab from being selected.
                e.Handled = true;
            }
        }

        private void TabItem_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var clickedTabItem = sender as TabItem;
            if (clickedTabItem != null && !clickedTabItem.IsSelected)
            {
                // For a tab that is not selected, clicking on its header doesn't automatically make it active. 
                // So we need to manually set the IsSelected property to true.
                clickedTabItem.IsSelected = true;
            }
        }

        private void EditorTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Deferred so the content of the new tab exists before its text is scaled.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Ensure that the font scaling changes are applied to all controls.
                TextScaleFactor.ScaleTransformTextBlocks(this);
            }), System.Windows.Threading.DispatcherPriority.Render);
        }
    }
}
