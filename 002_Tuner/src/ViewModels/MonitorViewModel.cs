/*
 * An empty view model with no members beyond what ViewModelBase provides.
 */
using Tuner.Models;

namespace Tuner.ViewModels
{
    public class MonitorViewModel : Tuner.Common.ViewModelBase
    {
        public MonitorViewModel()
        {

        }
    }
}
