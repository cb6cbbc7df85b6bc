/*
 * An empty view model for the system page; ToString returns its ViewModelType name.
 */
using Tuner.Common;

namespace Tuner.ViewModels
{
    public class SystemViewViewModel : ViewModelBase
    {
        public SystemViewViewModel()
        {
            
        }
        
        public override string ToString()
        {            
            return ViewModelType.SystemViewViewModel.ToString();
        }
    }
}
