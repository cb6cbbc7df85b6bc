using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Tuner.ViewModels;

namespace Tuner.Controls
{
    /// <summary>
    /// The dashboard's tile of the global profile: its power plan, visual effects and BIOS state,
    /// each a button to that tab of the global settings page.
    /// </summary>
    public partial class GlobalSettingsPreviewControl : UserControl
    {
        public GlobalSettingsPreviewControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The view model is made on the first showing, once the profiles are loaded, and read
        /// again on each later one, so saved changes show.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsVisible) return;
            if (DataContext is GlobalSettingsDashboardViewModel vm)
            {
                vm.LoadSettings();
            }
            else
            {
                DataContext = App.ServiceProvider.GetRequiredService<GlobalSettingsDashboardViewModel>();
            }
        }
    }
}
