/*
 * An empty view model for the alerts page; ToString returns its ViewModelType name.
 */
using Tuner.Common;

namespace Tuner.ViewModels
{
    public class AlertViewViewModel : ViewModelBase
    {
        public AlertViewViewModel()
        {            
        }

        public override string ToString()
        {            
            return ViewModelType.AlertViewViewModel.ToString();
        }        
    }
}
