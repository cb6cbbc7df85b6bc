/*
 * An empty view model for the global settings page; ToString returns its ViewModelType name.
 */
using Tuner.Common;

namespace Tuner.ViewModels
{
    public class GlobalSettingsViewViewModel : ViewModelBase
    {
        public GlobalSettingsViewViewModel()
        {
        }
                
        public override string ToString()
        {            
            return ViewModelType.GlobalSettingsViewViewModel.ToString();
        }
    }
}
