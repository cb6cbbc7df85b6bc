using System.ComponentModel;

namespace Tuner.Common
{
    /// <summary>
    /// Base of every view model: change notification, and the string a navigation hands to its
    /// target view.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Set by INavigationService.NavigateTo; empty unless the caller names a part of the view
        /// to activate.
        /// </summary>
        public string ActivateView { get; set; } = "";

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
