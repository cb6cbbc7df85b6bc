/*
 * An empty view model for the application page; ToString returns its ViewModelType name.
 */
using Tuner.Common;

namespace Tuner.ViewModels
{
    public class ApplicationViewViewModel : ViewModelBase
    {
        public override string ToString()
        {            
            return ViewModelType.ApplicationViewViewModel.ToString();
        }

        public ApplicationViewViewModel()
        {
        }
    }
}
