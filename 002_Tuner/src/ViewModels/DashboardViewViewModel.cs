/*
 * An empty view model for the dashboard page; ToString returns its ViewModelType name.
 */
using Tuner.Common;

namespace Tuner.ViewModels
{
    public class DashboardViewViewModel : ViewModelBase
    {
        public DashboardViewViewModel()
        {
        }
        
        public override string ToString()
        {            
            return ViewModelType.DashboardViewViewModel.ToString();
        }
        
    }
}
