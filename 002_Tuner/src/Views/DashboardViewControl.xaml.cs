/*
 * WPF code-behind that, whenever its visibility-change handler runs while the control's own
 * Visibility is Visible, queues text scaling of its TextBlocks and then keyboard focus onto the
 * preview control.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Tuner.Common;
using Tuner.Controls;

namespace Tuner.Views;

public partial class DashboardViewControl : UserControl
{
    public DashboardViewControl()
    {
        InitializeComponent();
    }

    private void GlobalSettingsPreviewControl_Loaded(object sender, RoutedEventArgs e)
    {
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
    }

    private void UserControlGenericName_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Handle initial focus for keyboard navigation when control becomes visible
        if (Visibility == Visibility.Visible)
        {
            // Use Dispatcher with delay to ensure complete rendering
            Dispatcher.BeginInvoke(() =>
            {
                // This work is queued at Render priority so it runs once higher-priority work such
                // as data binding has been processed, not inside the change notification itself.
                TextScaleFactor.ScaleTransformTextBlocks(this);
                // Focus is set after scaling so keyboard navigation starts on the preview control.
                Keyboard.Focus(GlobalSettingsPreviewCntrl);
            }, System.Windows.Threading.DispatcherPriority.Render);
        }
    }
}
