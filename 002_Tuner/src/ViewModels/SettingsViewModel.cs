/*
 * An empty view model with no members beyond what ViewModelBase provides.
 */
using Tuner.Common;

namespace Tuner.ViewModels
{
    public class SettingsViewModel : ViewModelBase
    {
        public SettingsViewModel()
        {            
        }
    }
}
