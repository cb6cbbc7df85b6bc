/*
 * Switches between a home panel and an application settings panel in response to two events from
 * the static EventManagerService, which are subscribed in the constructor. Exactly one of the two
 * panels is made visible by each event, and text is rescaled whenever the control becomes visible.
 */
namespace Tuner.Views
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using Tuner.Common;
    using Tuner.Events;
    using Tuner.Models;

    /// <summary>
    /// Interaction logic for ApplicationCenterViewControl.xaml.
    /// </summary>
    public partial class ApplicationCenterViewControl : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationCenterViewControl"/> class.
        /// </summary>
        public ApplicationCenterViewControl()
        {
            InitializeComponent();
            // The handlers are attached per instance and this class never detaches them.
            EventManagerService.AppSettingsEvent += AppSettingsEvent;
            EventManagerService.ShowAppListEvent += ShowAppListEvent;
        }

        private void AppSettingsEvent(object sender, AppSettingsEventArgs e)
        {
            HomePanelControl.Visibility = Visibility.Collapsed;
            AppSettingsControl.Visibility = Visibility.Visible;
            // The panel is made visible before it is given the application from the event
            // arguments.
            AppSettingsControl.ShowApplication(e.App);
        }

        private void ShowAppListEvent(object sender, EventArgs e)
        {
            HomePanelControl.Visibility = Visibility.Visible;
            AppSettingsControl.Visibility = Visibility.Collapsed;
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // On visible, scale all text
            if (Visibility == Visibility.Visible)
            {
                // Scaling is queued at Render priority, so it runs after the visibility change
                // completes, and it is repeated each time the control reappears.
                Dispatcher.BeginInvoke(new System.Action(() => { TextScaleFactor.ScaleTransformTextBlocks(this); }), System.Windows.Threading.DispatcherPriority.Render);
            }
        }
    }
}
