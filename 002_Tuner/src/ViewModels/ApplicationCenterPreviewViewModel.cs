/*
 * Exposes a filterable view of the locally stored app list, plus a command that navigates to the
 * full application view. The view is rebuilt from LocalProfiles whenever profiles are saved. The
 * hide-unavailable setting is reapplied after each rebuild, because a fresh CollectionViewSource
 * starts without a filter. Changing that setting while this instance is alive updates the filter
 * in place.
 */
using System;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Tuner.Common;
using Tuner.Events;
using Tuner.Properties;
using Tuner.Services.Navigation;
using Tuner.Settings;

namespace Tuner.ViewModels
{
    public class ApplicationCenterPreviewViewModel : ViewModelBase
    {
        private ICollectionView _FilteredView;

        public ICollectionView FilteredView
        {
            get { return _FilteredView; }
            set
            {
                _FilteredView = value;
                OnPropertyChanged(nameof(FilteredView));
            }
        }
        public INavigationService NavigationService { get; }
        public ICommand NavigateToApplicationCenterViewCommand { get; set; }
        
        public ApplicationCenterPreviewViewModel(INavigationService navigationService)
        {
            // This runs before NavigationService is assigned, which is fine because refreshing
            // does not navigate.
            RefreshApps();
            Properties.Settings.Default.PropertyChanged +=
                new PropertyChangedEventHandler(HideAppsPropertyChanged);
            LocalProfiles.Instance.OnSave += ProfilesSaved;
            NavigateToApplicationCenterViewCommand = new RelayCommand(NavigateToApplicationCenterView);
            NavigationService = navigationService;
        }

        private void NavigateToApplicationCenterView(object obj)
        {
            NavigationService.NavigateTo<ApplicationViewViewModel>("");
        }
        
        private void CloseMainWindowEvent(object sender, EventArgs e)
        {
        }

        private void ProfilesSaved()
        {
            RefreshApps();
        }

        // Just reload all the appdetails
        private void RefreshApps()
        {
            var viewSource = new CollectionViewSource();
            viewSource.Source = LocalProfiles.Instance.GetMutableAppList();
            // Each refresh creates a new view, and the setter notifies bindings so they switch to
            // it.
            FilteredView = viewSource.View;
            HideApps(Properties.Settings.Default.HideUnavailableApps);
        }
        
        // Handle the property change event for hide unavailable apps
        private void HideAppsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the HideUnavailableApps setting triggers re-filtering; changes to other
            // settings are ignored.
            if (e.PropertyName == nameof(Properties.Settings.Default.HideUnavailableApps))
                HideApps(Properties.Settings.Default.HideUnavailableApps);
        }
        
        // Set the filter based on available apps or not
        private void HideApps(bool hide)
        {
            // Every item is cast to IMutableAppDetails, so an item of any other type would throw
            // here. A null filter shows every app.
            if (hide)
                FilteredView.Filter = item => ((IMutableAppDetails)item).IsInstalled;
            else
                FilteredView.Filter = null;
        }
    }
}
