/*
 * An empty view model for the configuration page; ToString returns its ViewModelType name.
 */
using Tuner.Common;

namespace Tuner.ViewModels
{
    public class ConfigurationViewViewModel : ViewModelBase
    {
        public ConfigurationViewViewModel()
        {
        }

        public override string ToString()
        {            
            return ViewModelType.ConfigurationViewViewModel.ToString();
        }
    }
}
