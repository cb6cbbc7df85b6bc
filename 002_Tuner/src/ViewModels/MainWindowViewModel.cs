/*
 * Backs the main window with one command per section. Each section command asks the injected
 * navigation service to show that section's view model, passing an empty parameter. The
 * constructor stores the service before creating the commands and then navigates to the dashboard,
 * which depends on it. Help opens a new help window and reports any error in a message box. About
 * and Feedback only raise app-wide events for other code to handle.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Tuner.Common;
using Tuner.Events;
using Tuner.Services.Navigation;
using Tuner.Views;

namespace Tuner.ViewModels
{
    public class MainWindowViewModel : ViewModelBase
    {
        private object _currentView = null;
        public object CurrentView
        {
            get { return _currentView; }
            set
            {
                // Change notification is raised on every set, even when the same view is assigned
                // again.
                _currentView = value;
                OnPropertyChanged(nameof(CurrentView));                
            }
        }

        public ICommand DashboardViewCommand { get; set; }
        public ICommand MonitorViewCommand { get; set; }
        public ICommand SettingsViewCommand { get; set; }
        public ICommand ApplicationViewCommand { get; set; }
        public ICommand SystemViewCommand { get; set; }
        public ICommand LoggingViewCommand { get; set; }
        public ICommand AlertsViewCommand { get; set; }
        public ICommand ConfigurationViewCommand { get; set; }
        public ICommand HelpLaunchCommand { get; set; }
        public ICommand AboutWindowCommand { get; set; }
        public ICommand FeedbackCommand { get; set; }
        
        private AlertViewViewModel AlertViewViewModel { get; set; }
        public INavigationService NavigationService { get; }

        public MainWindowViewModel(INavigationService navigationService)
        {
            // This must come first, because the constructor ends by navigating through the
            // service.
            NavigationService = navigationService;

            DashboardViewCommand = new RelayCommand(DashboardView);
            MonitorViewCommand = new RelayCommand(MonitorView);
            SettingsViewCommand = new RelayCommand(SettingsView);
            ApplicationViewCommand = new RelayCommand(ApplicationView);
            SystemViewCommand = new RelayCommand(SystemView);
            LoggingViewCommand = new RelayCommand(LoggingView);
            AlertsViewCommand = new RelayCommand(AlertsView);
            ConfigurationViewCommand = new RelayCommand(ConfigurationView);
            HelpLaunchCommand = new RelayCommand(HelpView);
            AboutWindowCommand = new RelayCommand(OpenAboutWindow);
            FeedbackCommand = new RelayCommand(OpenFeedback);
            
            // Go Home
            NavigationService.NavigateTo<DashboardViewViewModel>("");
        }

        /// <summary>
        /// The command parameter is ignored by every navigation handler; each one passes an empty
        /// string.
        /// </summary>
        private void DashboardView(object obj) => NavigationService.NavigateTo<DashboardViewViewModel>("");
        
        /// <summary>
        /// The monitor command targets MonitorViewViewModel, not MonitorViewModel.
        /// </summary>
        private void MonitorView(object obj) => NavigationService.NavigateTo<MonitorViewViewModel>("");        
        
        /// <summary>
        /// The settings command leads to the global settings view model.
        /// </summary>
        private void SettingsView(object obj)  => NavigationService.NavigateTo<GlobalSettingsViewViewModel>("");
        
        private void ApplicationView(object obj)  => NavigationService.NavigateTo<ApplicationViewViewModel>("");

        private void SystemView(object obj) => NavigationService.NavigateTo<SystemViewViewModel>("");

        private void LoggingView(object obj) => NavigationService.NavigateTo<LoggingViewViewModel>("");

        private void AlertsView(object obj) => NavigationService.NavigateTo<AlertViewViewModel>("");
        
        private void ConfigurationView(object obj) => NavigationService.NavigateTo<ConfigurationViewViewModel>("");

        private void HelpView(object obj)
        {
            try
            {
                // A new window is created on each invocation, so repeated clicks open several help
                // windows.
                helpWindow helpWin = new helpWindow();
                helpWin.Show();
            }
            catch (Exception ex)
            {
                // Errors from constructing or showing the window are reported here and not
                // rethrown.
                MessageBox.Show("Error launching help: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
                
        private void OpenAboutWindow(object obj)
        {            
            // Only the event is raised, with this instance as the sender; the window itself is
            // opened by whoever handles it.
            EventManagerService.RaiseOpenAboutWindowEvent(this);
        }

        private void OpenFeedback(object obj)
        {            
            EventManagerService.RaiseOpenFeedbackEvent(this);
        }        
    }
}
