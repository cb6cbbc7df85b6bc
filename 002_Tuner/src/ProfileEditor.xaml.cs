/*
 * EditorModel holds the selected app, its profile and a global flag, and raises change
 * notifications. ProfileEditor creates one EditorModel and gives that same instance to each
 * sub-editor and to its DataContext. SetSelection copies a new selection into that shared
 * instance, hides the editor when there is no profile, and turns the process and affinity tabs off
 * for global profiles. Saving reads the stored power plan first, commits and persists the profile,
 * shows a modal notice, and only then applies power and BIOS settings. Tab text scaling is queued
 * to run after visibility or tab changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Tuner.Common;
using Tuner.Controls;
using Tuner.Optimization;
using Tuner.Settings;
using Tuner.Windows;


namespace Tuner
{
    public class EditorModel : System.ComponentModel.INotifyPropertyChanged
    {
        private IMutableProfileDetails _profile;
        private IMutableAppDetails _app;
        private bool _global;
        public bool IsGlobal { get { return _global; } set { _global = value; NotifyPropertyChanged("IsGlobal"); } }

        public IMutableProfileDetails Profile { get { return _profile; } set { _profile = value; NotifyPropertyChanged("Profile"); } }
        public IMutableAppDetails App { get { return _app; } set { _app = value; NotifyPropertyChanged("App"); } }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }

    public partial class ProfileEditor
    {
        private readonly EditorModel _model = new EditorModel();

        public ProfileEditor()
        {
            InitializeComponent();
            // At construction _model.App is still null; SetSelection sets AppView.App again once a
            // selection arrives.
            AppView.App = _model.App;
            AffinityEditor.Model = _model;
            ProcessEditor.Model = _model;
            PowerEditor.Model = _model;
            BIOSEditor.Model = _model;
            VisualFXEditor.Model = _model;
            GraphicsEditor.Model = _model;

            DataContext = _model;
        }

        /// <summary>
        /// Values are copied into the existing _model rather than replacing it, so the sub-editors
        /// and bindings that hold the reference see the new selection. AppView holds the app
        /// itself, not the model, so it is updated directly.
        /// </summary>
        public void SetSelection(EditorModel model)
        {
            AppView.App = model.App;
            _model.IsGlobal = model.IsGlobal;
            _model.App = model.App;
            _model.Profile = model.Profile;
            if (_model.Profile == null)
            {
                Visibility = Visibility.Collapsed;
            }
            else
            {
                Visibility = Visibility.Visible;

                // A global profile turns off the Process and Affinity tabs. If one of them is the
                // selected tab, selection moves to PowerTab so that a turned-off tab does not stay
                // open.
                if (_model.IsGlobal)
                {
                    ProcessTab.IsEnabled = false;
                    AffinityTab.IsEnabled = false;
                    var tab = EditorTabs.SelectedItem;
                    if (tab == AffinityTab || tab == ProcessTab)
                    {
                        EditorTabs.SelectedItem = PowerTab;
                    }
                }
                else
                {
                    ProcessTab.IsEnabled = true;
                    AffinityTab.IsEnabled = true;
                }
            }
        }

        private void DiscardChanges_Click(object sender, RoutedEventArgs e)
        {
            _model.Profile.ResetChanges();
            // Passing _model to itself reassigns each property to its own value. This still raises
            // PropertyChanged and reruns the visibility and tab rules after the reset.
            SetSelection(_model);
        }

        private void SaveProfileChanges_Click(object sender, RoutedEventArgs e)
        {
            // stash the profile's current power plan
            Guid originalScheme = Guid.Empty;
            // The plan is read from the app's stored profile details before SaveChanges runs, so
            // it is the plan in effect before these edits. It stays Guid.Empty for a global
            // profile, when there is no app, or when the app has no details for this profile id.
            if (!_model.IsGlobal && _model.Profile != null)
            {
                IProfileDetails profile = _model.App?.GetProfileDetails(_model.Profile.Id);
                originalScheme = profile != null ? profile.PowerScheme : Guid.Empty;
            }

            _model.Profile.SaveChanges();
            // The profile's changes are committed first, and then the whole local profile store is
            // written out.
            LocalProfiles.Instance.Save();

            var notif = new GenericModalWindow("All changes have been saved", "Your settings have been saved successfully.", GenericModalWindow.ModalResult.Continue)
            {
                Owner = Application.Current.MainWindow
            };
            // ShowDialog blocks, so the power plan is applied only after the dialog closes.
            notif.ShowDialog();

            // switch to profile power plan
            if (!_model.IsGlobal && _model.Profile != null)
            {
                PowerSettings.Instance.ApplyProfileSettingsWithOriginalScheme(_model.Profile, originalScheme, _model.App);
                BIOSEditor.ApplySettings();
            }

        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Scaling is queued on the dispatcher at Render priority instead of running inside
            // this handler, so it runs after the handler returns.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                TextScaleFactor.ScaleTransformTextBlocks(this);
            }), System.Windows.Threading.DispatcherPriority.Render);
        }

        private void EditorTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                TextScaleFactor.ScaleTransformTextBlocks(this);
            }), System.Windows.Threading.DispatcherPriority.Render);
        }
        /// <summary>
        /// Works with TabItem_MouseUp so that a tab is selected when the mouse button is released,
        /// not when it is pressed. A press on the tab that is already selected is left unhandled.
        /// </summary>
        private void TabItem_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is TabItem tabItem && !tabItem.IsSelected)
            {
                e.Handled = true; // Keep the tab from being selected on mouse down
            }
        }

        private void TabItem_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is TabItem tabItem && !tabItem.IsSelected)
            {
                tabItem.IsSelected = true; // Manually set the tab selection
            }
        }


    }
}
