using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Tuner.ViewModels;

namespace Tuner.Controls
{
    /// <summary>
    /// The alert banner of the main window's top bar, over the AlertNoticeViewModel that App
    /// registers. Resolving it here subscribes it to raised alerts.
    /// </summary>
    public partial class AlertStripControl : UserControl
    {
        private readonly AlertNoticeViewModel _viewModel;

        public AlertStripControl()
        {
            InitializeComponent();
            _viewModel = App.ServiceProvider?.GetRequiredService<AlertNoticeViewModel>();
            DataContext = _viewModel;
        }

        private void DismissButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel?.Dismiss();
        }
    }
}
