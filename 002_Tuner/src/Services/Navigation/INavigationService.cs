/*
 * Exposes the current view model, which may be null, and switches views by ViewModelBase subtype
 * with an optional activation string.
 */
using Tuner.Common;
using Tuner.ViewModels;

namespace Tuner.Services.Navigation
{
    public interface INavigationService
    {
        ViewModelBase? CurrentView { get; }
        void NavigateTo<T>(string activate = "") where T : ViewModelBase;
    }
}
