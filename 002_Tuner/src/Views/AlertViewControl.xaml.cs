/*
 * Shows and saves the alert settings: a switch that enables alerts and paired combo boxes that
 * each hold a usage threshold and a time span for CPU, a single process, memory, storage, graphics
 * and network. On load, the switch is set from Settings.Default and the boxes are filled in one
 * call. Saving writes the selected values back, persists them, notifies the Optimizer singleton
 * and confirms with a modal dialog. Separately, each box's UI Automation name is rebuilt from its
 * label, its value, its Tag and the switch state whenever the selection, the arrow keys or the
 * switch change.
 */
namespace Tuner.Views
{
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Tuner.Common;
    using Tuner.Controls;
    using Tuner.Optimization;
    using Tuner.Properties;
    using Tuner.Windows;

    /// <summary>
    /// Interaction logic for alertViewControl.xaml
    /// </summary>
    public partial class AlertViewControl : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AlertViewControl"/> class.
        /// </summary>
        public AlertViewControl() => InitializeComponent();

        /// <summary>
        /// When the cancel button is clicked, this will trigger.
        /// </summary>
        /// <param name="sender"><see cref="object"/>.</param>
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// When the save button is clicked, this will trigger.
        /// </summary>
        /// <param name="sender"><see cref="object"/>.</param>
        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            // GetValueOrDefault turns an indeterminate (null) switch into false.
            Settings.Default.EnableAlerts = enableAlerts.IsChecked.GetValueOrDefault();
            // A box with no selection leaves its stored setting unchanged, so saving with empty
            // boxes keeps the earlier values. The cast requires items to be boxed ints; any other
            // item type throws InvalidCastException here.
            if (TotalCPUcomboBox.SelectedItem != null)
            {
                Settings.Default.CPUUsageThres = (int)TotalCPUcomboBox.SelectedItem;
            }
            if (TotalCPUcTimeComboBox.SelectedItem != null)
            {
                Settings.Default.CPUUsageSpan = (int)TotalCPUcTimeComboBox.SelectedItem;
            }
            if (SingleProcessComboBox.SelectedItem != null)
            {
                Settings.Default.SingleCoreUsageThres = (int)SingleProcessComboBox.SelectedItem;
            }
            if (SingleProcessTimeComboBox.SelectedItem != null)
            {
                Settings.Default.SingleCoreUsageSpan = (int)SingleProcessTimeComboBox.SelectedItem;
            }
            if (MemoryComboBox.SelectedItem != null)
            {
                Settings.Default.RAMUsageThres = (int)MemoryComboBox.SelectedItem;
            }
            if (MemoryTimeComboBox.SelectedItem != null)
            {
                Settings.Default.RAMUsageSpan = (int)MemoryTimeComboBox.SelectedItem;
            }
            if (HDDComboBox.SelectedItem != null)
            {
                Settings.Default.StorUsageThres = (int)HDDComboBox.SelectedItem;
            }
            if (HDDTimeComboBox.SelectedItem != null)
            {
                Settings.Default.StorUsageSpan = (int)HDDTimeComboBox.SelectedItem;
            }
            if (GraphicsComboBox.SelectedItem != null)
            {
                Settings.Default.GPUUsageThres = (int)GraphicsComboBox.SelectedItem;
            }
            if (GraphicsTimeComboBox.SelectedItem != null)
            {
                Settings.Default.GPUUsageSpan = (int)GraphicsTimeComboBox.SelectedItem;
            }
            if (NetComboBox.SelectedItem != null)
            {
                Settings.Default.NetworkUsageThres = (int)NetComboBox.SelectedItem;
            }
            if (NetTimeComboBox.SelectedItem != null)
            {
                Settings.Default.NetworkUsageSpan = (int)NetTimeComboBox.SelectedItem;
            }
            // The optimizer is notified only after all fields are written and saved.
            Settings.Default.Save();
            Optimizer.GetInstance().UpdateSettings();

            // The confirmation is shown once the values are written and saved.
            GenericModalWindow diag = new GenericModalWindow("All changes have been saved", "Your settings have been saved successfully.", GenericModalWindow.ModalResult.Continue)
            {
                Owner = Application.Current.MainWindow
            };
            diag.ShowDialog();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Assigning IsChecked can raise the Checked or Unchecked handler, which renames boxes
            // before they are filled; boxes without a selection are skipped there.
            enableAlerts.IsChecked = Settings.Default.EnableAlerts;
            CustomComboBox.FillAlertBoxes(TotalCPUcomboBox, TotalCPUcTimeComboBox, SingleProcessComboBox, SingleProcessTimeComboBox,
                MemoryComboBox, MemoryTimeComboBox, HDDComboBox, HDDTimeComboBox,
                GraphicsComboBox, GraphicsTimeComboBox, NetComboBox, NetTimeComboBox);
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            GenerateAccessibilityNamePercent(sender);
        }

        private void ComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            GenerateAccessibilityNamePercent(sender);
        }
        private void ComboBox_KeyUp(object sender, KeyEventArgs e)
        {
            // Only Up and Down arrows on an editable box trigger a rename, since other keys do not
            // change the selection; the cast throws if a non-CustomComboBox raises this.
            if ((e.Key == Key.Up || e.Key == Key.Down) && !((CustomComboBox)sender).IsReadOnly)
            {
                GenerateAccessibilityNamePercent(sender);
            }
        }

        /// <summary>
        /// Changes UIAutomationProperties based on alert status and catagory.
        /// </summary>
        /// <param name="sender"> <see cref="object"/> </param>
        private void GenerateAccessibilityNamePercent(object sender)
        {
            var comboBox = sender as CustomComboBox;
            // Senders that are not CustomComboBox, and boxes with nothing selected, keep their
            // current name.
            if (comboBox == null) return;
            if (comboBox.SelectedItem != null)
            {
                string percent = comboBox.SelectedItem.ToString();
                // The header comes from the TextBlock the box is labeled by; any other label type,
                // or none, gives an empty header and a leading space in the name.
                var labeledByItem = AutomationProperties.GetLabeledBy(comboBox) as TextBlock;
                var header = (labeledByItem == null) ? "" : labeledByItem.Text;
                string status = (bool)enableAlerts.IsChecked ? "Control Enabled" : "Control Disabled";
                // For example, header "H", selected item 80, Tag "T" and the switch on gives "H 80
                // T Control Enabled".
                string name = (string.Format("{0} {1} {2} {3}", header, percent, comboBox.Tag, status));
                AutomationProperties.SetName(comboBox, name);
                // FromElement returns null when no automation peer exists yet, so the event is
                // raised only when a client has created one.
                var peer = System.Windows.Automation.Peers.UIElementAutomationPeer.FromElement(comboBox);
                if (peer != null)
                {
                    peer.RaiseAutomationEvent(System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged);
                }
            }
        }

        private void enableAlerts_Checked(object sender, RoutedEventArgs e)
        {
            // Toggling the switch renames every CustomComboBox in the visual tree so each name
            // carries the new Enabled or Disabled status.
            var items = UtilityVisual.FindVisualChildren<CustomComboBox>(this);
            foreach (var comboBox in items)
            {
                GenerateAccessibilityNamePercent(comboBox);
            }
        }

        private void enableAlerts_Unchecked(object sender, RoutedEventArgs e)
        {
            var items = UtilityVisual.FindVisualChildren<CustomComboBox>(this);
            foreach (var comboBox in items)
            {
                GenerateAccessibilityNamePercent(comboBox);
            }
        }

        private void UserControlGenericName_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // On visible, scale all text
            if (Visibility == Visibility.Visible)
            {
                // Scaling and focusing are queued at Render priority, so they run after the
                // current dispatcher work rather than inside the visibility change.
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    TextScaleFactor.ScaleTransformTextBlocks(this);
                    Keyboard.Focus(enableAlerts);
                }), System.Windows.Threading.DispatcherPriority.Render);
            }
        }
    }
}
