using System;
using System.ComponentModel;
using Tuner.Common;

namespace Tuner.Services.Navigation
{
    /// <summary>
    /// Switches the current page. View models come from the factory App registers, so a target
    /// registered as a singleton keeps its state between visits.
    /// </summary>
    public class NavigationService : INavigationService, INotifyPropertyChanged
    {
        private readonly Func<Type, ViewModelBase> _viewModelFactory;
        private ViewModelBase _currentView;

        public event PropertyChangedEventHandler PropertyChanged;

        public NavigationService(Func<Type, ViewModelBase> viewModelFactory)
        {
            _viewModelFactory = viewModelFactory;
        }

        public ViewModelBase CurrentView
        {
            get { return _currentView; }
            private set
            {
                _currentView = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentView)));
            }
        }

        public void NavigateTo<T>(string activate = "") where T : ViewModelBase
        {
            ViewModelBase viewModel = _viewModelFactory(typeof(T));
            viewModel.ActivateView = activate;
            CurrentView = viewModel;
        }
    }
}
