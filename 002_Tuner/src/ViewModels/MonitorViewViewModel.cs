/*
 * An empty view model for the monitor page; ToString returns its ViewModelType name.
 */
using Tuner.Common;

namespace Tuner.ViewModels
{
    public class MonitorViewViewModel : ViewModelBase
    {
        public MonitorViewViewModel()
        {
        }

        public override string ToString()
        {
            return ViewModelType.MonitorViewViewModel.ToString();
        }

    }
}
