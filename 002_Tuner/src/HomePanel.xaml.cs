/*
 * Shows the app list from LocalProfiles through a collection view that is filtered by the search
 * box text and sorted by name, following the sort combo box. When the HideUnavailableApps setting
 * is on, apps that are not installed are also hidden. The view is rebuilt in the constructor and
 * after each profile save, and its filter is reattached when the setting changes. Choosing an app
 * raises an app settings event, the buttons forward to the main window, and the icon size setting
 * picks one of three item templates.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

using System.Windows.Automation;

using Tuner.Events;
using Tuner.Settings;

namespace Tuner
{
    public partial class HomePanel : UserControl, IRespondToPolicy
    {
        /// <summary>
        /// Replaced by each RefreshApps call; the search, sort and setting handlers act on
        /// whichever view is current.
        /// </summary>
        ICollectionView FilteredView;

        public HomePanel()
        {
            InitializeComponent();
            RefreshApps();
            Properties.Settings.Default.PropertyChanged += HideAppsPropertyChanged;
            LocalProfiles.Instance.OnSave += ProfilesSaved;
        }

        void ProfilesSaved()
        {
            RefreshApps();
        }

        private void RefreshApps()
        {
            // Each call builds a new view, so the filter, the selected sort and DataContext have to
            // be applied to it again.
            var homesource = new CollectionViewSource { Source = LocalProfiles.Instance.GetMutableAppList() };
            FilteredView = homesource.View;
            // The event arguments are unused; the handler reads only SortComboBox.SelectedIndex,
            // so this reapplies the chosen sort to the new view.
            SortComboBox_SelectionChanged(this, null);

            HideApps(Properties.Settings.Default.HideUnavailableApps);

            LauncherList.DataContext = FilteredView;
        }

        bool SearchFilter(object obj)
        {
            var item = obj as IMutableAppDetails;
            if (Properties.Settings.Default.HideUnavailableApps)
            {
                // Case-insensitive substring match on the trimmed search text: " foo " matches
                // "MyFoo App". Empty text matches every name, since Contains("") is true.
                return (item.IsInstalled && item.Name.ToLower().Contains(SearchProcessTextBox.Text.ToLower().Trim()));
            }
            else
            {
                return item.Name.ToLower().Contains(SearchProcessTextBox.Text.ToLower().Trim());
            }
        }

        void HideAppsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Properties.Settings.Default.HideUnavailableApps)) HideApps(Properties.Settings.Default.HideUnavailableApps);
        }

        /// <summary>
        /// The flag is read inside SearchFilter each time an item is tested, not taken from this
        /// argument. Assigning Filter makes the view re-evaluate, so reassigning the same delegate
        /// applies a changed setting.
        /// </summary>
        private void HideApps(bool hide)
        {
            FilteredView.Filter = SearchFilter;
        }

        private void OnAddButtonClick(object sender, RoutedEventArgs e)
        {
            MainWindow.GetMainWindow().SettingPanel.ProfileTree.DoAddApp();
            e.Handled = true;
        }


        /// <summary>
        /// Choosing an app opens its settings. The selection is cleared so that the same app can
        /// be chosen again.
        /// </summary>
        private void LauncherList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LauncherList.SelectedItem is IMutableAppDetails app)
            {
                LauncherList.SelectedItem = null;
                EventManagerService.RaiseAppSettingsEvent(this, new AppSettingsEventArgs(app));
            }
        }

        private void OnGlobalButtonClick(object sender, RoutedEventArgs e)
        {
            MainWindow.GetMainWindow().ShowGlobalSettings();
            // e is checked because the method can also be called directly without event arguments.
            if (e != null) e.Handled = true;
        }

        /// <summary>
        /// Depth-first search of the visual tree. It returns the first descendant of type T whose
        /// visual parent is an ItemsPresenter, which is an item container rather than a nested
        /// element, or default(T) if none is found.
        /// </summary>
        private T FindItemsT<T>(System.Windows.Media.Visual visual)
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(visual); i++)
            {
                System.Windows.Media.Visual child = System.Windows.Media.VisualTreeHelper.GetChild(visual, i) as System.Windows.Media.Visual;
                if (child != null)
                {
                    if (child is T && System.Windows.Media.VisualTreeHelper.GetParent(child) is ItemsPresenter) return (T)(object)child;
                    T childItem = FindItemsT<T>(child);
                    if (childItem != null) return childItem;
                }
            }
            return default(T);
        }

        public void UpdateIconSize()
        {
            // HomeIconSize 0 selects the large template, 1 the middle one, and any other value the
            // small one.
            if (Properties.Settings.Default.HomeIconSize == 0)
            {
                LauncherList.ItemTemplate = (DataTemplate)FindResource("LaunButtTemplateLarge");
            }
            else if (1 == Properties.Settings.Default.HomeIconSize)
            {
                LauncherList.ItemTemplate = (DataTemplate)FindResource("LaunButtTemplateMiddle");
            }
            else
            {
                LauncherList.ItemTemplate = (DataTemplate)FindResource("LaunButtTemplateSmall");
            }
        }

        private void UpdateIconSize(object sender, RoutedEventArgs e)
        {
            UpdateIconSize();
        }
        public void policyChanged()
        {
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Refresh runs SearchFilter again for every item with the new text.
            FilteredView.Refresh();
        }

        private void SortComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns when no view exists yet, so the handler is harmless if it fires before
            // RefreshApps has built one.
            if (FilteredView == null) return;

            FilteredView.SortDescriptions.Clear();

            // Index 0 sorts by Name ascending and 1 descending. Any other index leaves the view
            // unsorted, because the descriptions were cleared above.
            if (SortComboBox.SelectedIndex == 0)
            {
                FilteredView.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
            }
            else if(SortComboBox.SelectedIndex == 1)
            {
                FilteredView.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Descending));
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            SortComboBox.Focus();
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.Visibility == Visibility.Visible)
            {
                // Focus is queued at Render priority rather than set directly, so it runs after
                // higher-priority dispatcher work for the newly shown panel.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    System.Windows.Input.Keyboard.Focus(SortComboBox);
                }), System.Windows.Threading.DispatcherPriority.Render);
            }
        }
    }
}
