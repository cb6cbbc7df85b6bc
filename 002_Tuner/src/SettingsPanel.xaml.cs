/*
 * Shows and edits the profiles of one application. ShowApplication loads the app's profiles into
 * the bound MutableProfileDetails list, and the shared model field records the app and the profile
 * handed to ProfileEditor. The profile list's radio buttons pick a profile for editing, and their
 * context menu sets the active profile, renames or deletes one. Each change to the profile set is
 * persisted through LocalProfiles.Instance.Save() and shown by reassigning MutableProfileDetails.
 * Selections in ProfileTree go straight to the editor, and policyChanged shows or hides the views
 * according to ManagedSettings. ShowApplication must run before any list handler, since they all
 * read model.App.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Interop;
using System.Collections.ObjectModel;
using Tuner.Common;
using Tuner.Events;
using Tuner.Settings;
using Tuner.Utils;


namespace Tuner
{
    /// <summary>
    /// Interaction logic for SettingsPanel.xaml
    /// </summary>
    public partial class SettingsPanel : UserControl, IRespondToPolicy, INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the name of the calling property, so callers inside a property
        /// setter can omit the argument.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        // Profiles of the application currently shown
        ObservableCollection<IMutableProfileDetails> mutableProfileDetails;

        /// <summary>
        /// The list view updates only when this property is reassigned, not when the collection is
        /// changed in place; RefreshProfileList depends on this.
        /// </summary>
        public ObservableCollection<IMutableProfileDetails> MutableProfileDetails
        {
            get => mutableProfileDetails;
            set
            {
                mutableProfileDetails = value;
                NotifyPropertyChanged(nameof(MutableProfileDetails));
            }
        }

        /// <summary>
        /// State shared by the profile-list handlers: App is set by ShowApplication and Profile is
        /// the profile last given to the editor. The same instance is passed to SetSelection each
        /// time with its fields changed, while tree selections build a separate EditorModel.
        /// </summary>
        private EditorModel model = new EditorModel();

        public SettingsPanel()
        {
            InitializeComponent();

            // Bindings in the XAML resolve against this control's own properties, such as
            // MutableProfileDetails.
            DataContext = this;
            ProfileTree.PropertyChanged += ProfileTree_PropertyChanged;
        }

        /// <summary>
        /// Unsaved state is judged only by the profile tree; edits made through the profile list
        /// are saved at once and never count here.
        /// </summary>
        public bool IsDirty() => ProfileTree.HasChanges;

        /// <summary>
        /// Returns the dialog's result: true or false when the dialog closes with a result, or null
        /// otherwise. The dialog gets the tree's dirty nodes and stays modal over the main window.
        /// </summary>
        public bool? PromptToSaveBeforeClose()
        {
            var nodes = ProfileTree.GetDirtyNodes();
            var dlg = new SaveAllWindow(nodes)
            {
                Owner = MainWindow.GetMainWindow()
            };
            return dlg.ShowDialog();
        }

        public void SetSelectedProfile(IMutableProfileDetails profile)
        {
            ProfileTree.SetSelectedProfile(profile);
        }

        void ProfileTree_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // This notification is only for handling the profile check boxes on the navigation panel. We
            // don't want to set the local app object as changed when we are just changing one of the check boxes
            if (e.PropertyName == "HasChanges")
                return;

            // When policy forbids editing, selection changes are ignored here; policyChanged has
            // already collapsed the app view and the editor.
            if (!ManagedSettings.Instance.CanUserEditSettings)
                return;

            // A null SelectedProfile means an application node is selected, so the app record is
            // shown. Otherwise the app record is hidden and the editor below shows the profile.
            if (ProfileTree.SelectedProfile == null)
            {
                AppView.App = ProfileTree.SelectedApp;
                AppView.Visibility = Visibility.Visible;
            }
            else
            {
                AppView.Visibility = Visibility.Collapsed;
            }

            // The tree's choice goes to the editor only; the profile list keeps acting on the app
            // that ShowApplication was given.
            ProfileEditor.SetSelection(new EditorModel { App = ProfileTree.SelectedApp, Profile = ProfileTree.SelectedProfile, IsGlobal = ProfileTree.IsSelectionGlobal() });
        }

        /// <summary>
        /// The app must have at least one profile, because the first one is indexed directly and an
        /// empty collection throws ArgumentOutOfRangeException.
        /// </summary>
        public void ShowApplication(IMutableAppDetails app)
        {
            MutableProfileDetails = app.GetMutableProfiles();
            AppIconImage1.IconImage = app.Image;
            AppIconImage1.IconText = "";
            AppNameTextBlock1.Text = app.Name;
            model.App = app;
            // The editor starts on the first profile, whichever profile is active.
            model.Profile = MutableProfileDetails[0];
            ProfileEditor.SetSelection(model);

            // The check that some profile is active waits until the ListView has loaded; it is
            // subscribed once, however many apps are shown.
            ProfileListView.Loaded -= ProfileListView_Loaded;
            ProfileListView.Loaded += ProfileListView_Loaded;
        }

        /// <summary>
        /// Runs each time the list view loads. If no profile of model.App is active, the first one
        /// is made active, shown in the editor, persisted, and the list is rebuilt so its radio
        /// buttons show the new state. Example: three profiles with none active, so profile 0
        /// becomes active and is opened for editing.
        /// </summary>
        private void ProfileListView_Loaded(object sender, RoutedEventArgs e)
        {
            bool profileFound = false;

            foreach (var profile in model.App.GetMutableProfiles())
            {
                if (profile.IsActive)
                {
                    profileFound = true;
                    break;
                }
            }

            if (!profileFound)
            {
                // Set the first profile to active and then refresh the profile list
                var firstProfile = model.App.GetMutableProfiles()[0];
                // The list item is cast to MutableProfile and then converted to ProfileDetails,
                // because SetActiveProfile takes a ProfileDetails.
                var localFirstProfile = model.App.GetMutableProfiles()[0] as MutableProfile;
                model.App.SetActiveProfile((ProfileDetails)localFirstProfile);
                model.Profile = firstProfile;
                ProfileEditor.SetSelection(model);
                LocalProfiles.Instance.Save();
                RefreshProfileList();
            }
        }

        private void SelectRadioButtonIndex(int selectedIndex)
        {
            if (ProfileListView.Items.Count > 0)
            {
                // ContainerFromIndex returns null when no container has been generated for that
                // item yet, and in that case nothing is checked.
                ListViewItem listViewItem = ProfileListView.ItemContainerGenerator.ContainerFromIndex(selectedIndex) as ListViewItem;

                if (listViewItem != null)
                {
                    RadioButton radioButton = FindVisualChild<RadioButton>(listViewItem);

                    if (radioButton != null)
                    {
                        radioButton.IsChecked = true;
                    }
                }
            }
        }

        private void FindRadioButton(object dataContext)
        {
            ListViewItem listViewItem = (ListViewItem)ProfileListView.ItemContainerGenerator.ContainerFromItem(dataContext);

            if (listViewItem != null)
            {
                RadioButton radioButton = FindVisualChild<RadioButton>(listViewItem);
                if (radioButton != null)
                {
                    MessageBox.Show($"Found RadioButton with content: {radioButton.Content}");
                }
            }
        }

        /// <summary>
        /// Depth-first search in child order. A child of type T is returned before its own children
        /// are searched, and null comes back when no descendant matches.
        /// </summary>
        private T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child != null && child is T)
                {
                    return (T)child;
                }
                else
                {
                    T childOfChild = FindVisualChild<T>(child);
                    if (childOfChild != null)
                    {
                        return childOfChild;
                    }
                }
            }
            return null;
        }

        #region IRespondToPolicy
        /// <summary>
        /// Handler for policy changes. AdminDisabled on the tree is always the inverse of
        /// CanUserEditSettings.
        /// </summary>
        public void policyChanged()
        {
            ProfileTree.AdminDisabled = !ManagedSettings.Instance.CanUserEditSettings;

            if (ManagedSettings.Instance.CanUserEditSettings == true)
            {
                DisabledMsg.Visibility = Visibility.Collapsed;
                Splitter.Visibility = Visibility.Visible;

                // Only the view that matches the current selection is made visible. The other one
                // keeps whatever visibility it had.
                if (ProfileTree.SelectedProfile != null)
                {
                    // A profile is selected, show the editor
                    ProfileEditor.Visibility = Visibility.Visible;
                }
                else
                {
                    // Otherwise, show the application record. 
                    AppView.Visibility = Visibility.Visible;
                }
            }
            else
            {
                // Admin has disabled user from editing profiles.
                Splitter.Visibility = Visibility.Collapsed;
                DisabledMsg.Visibility = Visibility.Visible;
                AppView.Visibility = Visibility.Collapsed;
                ProfileEditor.Visibility = Visibility.Collapsed;
            }
        }
        #endregion

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Subscribers to this event switch the main window back to the application list.
            EventManagerService.RaiseShowAppList(this);
        }

        private void NewProfileButtonClick(object sender, RoutedEventArgs e)
        {
            // The validator is built for model.App, so the name is checked against that
            // application. Cancelling creates nothing.
            NameInputDialog dlg = new NameInputDialog("", new NewProfileValidator(model.App))
            {
                DialogTitle = "New Profile",
                Message = "Enter a name for the new profile:",
                Owner = MainWindow.GetMainWindow()
            };
            if (dlg.ShowDialog() == true)
            {
                // Get the blank profile and enter the new name
                var newProfile = LocalProfiles.Instance.CreateProfile();
                newProfile.ProfileName = dlg.Input;
                newProfile.SaveChanges();

                // Add the profile to the application
                model.App.AddProfile(newProfile);
                LocalProfiles.Instance.Save();

                // Update the profile list on the Selections tab
                RefreshProfileList();
            }
        }

        private void RefreshProfileList()
        {
            // Gets a fresh collection from the app and reassigns the property, so the list rebinds
            // to it.
            MutableProfileDetails = model.App.GetMutableProfiles();
        }

        /// <summary>
        /// IsChecked is bound OneWay to IsActive, so checking a button only picks the profile for
        /// editing and does not change which profile is active.
        /// </summary>
        private void RadioButton_Click(object sender, RoutedEventArgs e)
        {
            RadioButton rb = sender as RadioButton;
            // The profile is found by matching the button's displayed text against ProfileName.
            // The loop does not break, so if two profiles share a name, the last match ends up in
            // the editor.
            string buttonValue = rb.Content.ToString();

            foreach (var profile in model.App.GetMutableProfiles())
            {
                if (profile.ProfileName.Equals(buttonValue))
                {
                    model.Profile = profile;
                    ProfileEditor.SetSelection(model);
                }
            }
        }
        private void Delete_Profile_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;
            // This expects the menu's PlacementTarget to be the profile's RadioButton, whose
            // DataContext is the profile.
            ContextMenu contextMenu = menuItem.Parent as ContextMenu;
            RadioButton radioButton = contextMenu.PlacementTarget as RadioButton;
            MutableProfile mutableProfile = radioButton.DataContext as MutableProfile;
            ProfileDetails clickedProfile = (ProfileDetails)mutableProfile;
            // Deleting needs more than one profile, so an app always keeps at least one. With a
            // single profile the click does nothing and shows no message.
            if (model.Profile != null && model.App.GetMutableProfiles().Count > 1)
            {
                // Ask user before deleting profile
                if (MessageBox.Show("Are you sure you want to delete the profile " + clickedProfile.ProfileName + "?", "Delete Profile",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    model.App.RemoveProfile(clickedProfile);

                    // If the removed profile was active, the first remaining profile becomes
                    // active and is shown. Example: profiles A, B and C with B active; deleting B
                    // makes A active and opens it in the editor.
                    if (clickedProfile.IsActive)
                    {
                        // Set the first profile to active and then refresh the profile list
                        var firstProfile = model.App.GetMutableProfiles()[0];
                        var localFirstProfile = model.App.GetMutableProfiles()[0] as MutableProfile;
                        model.App.SetActiveProfile((ProfileDetails)localFirstProfile);
                        model.Profile = firstProfile;
                        ProfileEditor.SetSelection(model);
                    }
                    // The editor leaves a deleted profile that was not active for the first one.
                    else if ((ProfileDetails)(MutableProfile)model.Profile == clickedProfile)
                    {
                        model.Profile = model.App.GetMutableProfiles()[0];
                        ProfileEditor.SetSelection(model);
                    }

                    LocalProfiles.Instance.Save();

                    RefreshProfileList();
                }
            }
        }

        /// <summary>
        /// The menu is opened under the button on a left click, instead of needing a right click.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Function for the profile buttons (Set Active, Rename, Delete) to the right of the profile RadioButtons

            // Open the context menu upon button click
            Button btn = sender as Button;
            if (btn != null && btn.ContextMenu != null)
            {
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.Placement = PlacementMode.Bottom;
                btn.ContextMenu.IsOpen = true;
            }
        }

        private void MenuItem_Click_1(object sender, RoutedEventArgs e)
        {
            // Opens the Restore Profiles dialog modally over the window that contains this panel.
            UpdateProfilesDialog dlg = new UpdateProfilesDialog
            {
                DialogTitle = "Restore Profiles",
                Owner = Window.GetWindow(this)
            };
            if (dlg.ShowDialog() == true)
            {
            }
        }

        private void Rename_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;
            ContextMenu contextMenu = menuItem.Parent as ContextMenu;
            RadioButton radioButton = contextMenu.PlacementTarget as RadioButton;
            MutableProfile profile = radioButton.DataContext as MutableProfile;

            // RenameValidator gets the current name, and the dialog starts with that name already
            // filled in.
            var dlg = new NameInputDialog(profile.ProfileName, new RenameValidator(profile.ProfileName))
            {
                Message = "Rename " + model.App.FullName + " - " + profile.ProfileName + ":",
                DialogTitle = "Rename Profile",
                Owner = MainWindow.GetMainWindow()
            };
            if (dlg.ShowDialog() == true)
            {
                // The new name is saved and persisted. The list is not reassigned here, and the
                // editor selection does not change.
                profile.ProfileName = dlg.Input;
                profile.SaveChanges();
                LocalProfiles.Instance.Save();
            }
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Keyboard focus starts on the Back button when the panel loads.
            Back.Focus();
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Text scaling is posted at Render priority so it runs after the visibility change has
            // been handled. It runs on both showing and hiding.
            Dispatcher.BeginInvoke(new Action(() => TextScaleFactor.ScaleTransformTextBlocks(this)),
                System.Windows.Threading.DispatcherPriority.Render);
        }

        private void Active_Profile_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;
            ContextMenu contextMenu = menuItem.Parent as ContextMenu;
            RadioButton radioButton = contextMenu.PlacementTarget as RadioButton;
            MutableProfile mutableProfile = radioButton.DataContext as MutableProfile;
            ProfileDetails clickedProfile = (ProfileDetails)mutableProfile;

            // The app's own profile whose name matches the clicked one is shown in the editor. The
            // clicked profile is then made active, persisted and the list refreshed, and the break
            // stops at the first name match.
            foreach (var profile in model.App.GetMutableProfiles())
            {
                if (profile.ProfileName.Equals(clickedProfile.ProfileName))
                {
                    model.Profile = profile;
                    ProfileEditor.SetSelection(model);

                    // Set the new active profile back to the manager service
                    model.App.SetActiveProfile(clickedProfile);
                    LocalProfiles.Instance.Save();

                    RefreshProfileList();
                    break;
                }
            }
        }
    }  // end of SettingsPanel
}  // end of namespace
