/*
 * Shows the processes tracked by a ProcessAffinityMonitor in a list that can be searched and
 * sorted, next to system data taken from SystemInfo. The list is bound through a collection view
 * whose filter reads the search box and whose sort is first set in the constructor, then replaced
 * by column header clicks or key presses. The monitor runs only while the control is visible, and
 * it stops when the control is hidden or unloaded or when the main window closes. Clicking an
 * affinity display opens a modal map of that affinity.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Tuner.Common;
using Tuner.Events;

namespace Tuner.Views
{
    /// <summary>
    /// Interaction logic for SystemViewControl.xaml
    /// </summary>
    public partial class SystemViewControl : UserControl
    {
        public ProcessAffinityMonitor Monitor { get; private set; }
        private System.ComponentModel.ICollectionView processData { get; set; }
        public SystemViewControl()
        {
            Monitor = new ProcessAffinityMonitor();
            InitializeComponent();

            // Filter and sorting are set on this view, not on the collection, so the list reorders
            // and hides rows without changing Monitor.Processes. ProcessListView exists only after
            // InitializeComponent, which is why this comes after it.
            processData = CollectionViewSource.GetDefaultView(Monitor.Processes);

            ProcessListView.ItemsSource = processData;
            processData.Filter = SearchFilter;
            // Default order puts processes with InAppList true first, then newest start time first
            // within each group. Sort clears both descriptions once a header is used.
            processData.SortDescriptions.Add(new System.ComponentModel.SortDescription(nameof(MonitoredProcess.InAppList), System.ComponentModel.ListSortDirection.Descending));
            processData.SortDescriptions.Add(new System.ComponentModel.SortDescription(nameof(MonitoredProcess.StartTimeStamp), System.ComponentModel.ListSortDirection.Descending));

            SystemInfo.Instance.PropertyChanged += SystemDataChanged;
            // If system data is not ready yet, DataContext stays unset until SystemDataChanged
            // assigns it.
            if (SystemInfo.Instance.SystemData != null)
            {
                this.DataContext = SystemInfo.Instance.SystemData;
            }

            // Stopping here as well means the monitor does not keep polling after the main window
            // is closed, even if this control never gets hidden or unloaded.
            EventManagerService.CloseMainWindowEvent += CloseMainWindowEvent;
            ToggleButtonExp.Checked += ToggleButton_Checked;
            ToggleButtonExp.Unchecked += ToggleButton_Unchecked;
            ToggleButtonExp.Indeterminate += ToggleButton_Indeterminate;
        }

        private void ToggleButton_Indeterminate(object sender, RoutedEventArgs e)
        {
            // Indeterminate is treated like Checked, so the hardware panel shows only in the
            // unchecked state.
            HardwareInfoView.Visibility = Visibility.Collapsed;
        }

        private void ToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            HardwareInfoView.Visibility = Visibility.Visible;
        }

        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            HardwareInfoView.Visibility = Visibility.Collapsed;
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The view does not re-run the filter by itself, so each keystroke forces it to filter
            // again.
            processData.Refresh();
        }

        private bool SearchFilter(object obj)
        {
            // Matching is case-insensitive on the name and plain substring on the PID. For example
            // "note" matches "Notepad.exe", and "12" matches PID 3124. Empty or blank text matches
            // every row because any string contains the empty string.
            return ((MonitoredProcess)obj).Name.ToLower().Contains(SearchProcessTextBox.Text.ToLower().Trim()) ||
                ((MonitoredProcess)obj).Pid.ToString().Contains(SearchProcessTextBox.Text.ToLower().Trim());
        }

        private void CloseMainWindowEvent(object sender, EventArgs e)
        {
            Monitor.Stop();
        }

        private void SystemDataChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // There should only be one instance of this ANYWAY!
            SysData = SystemInfo.Instance.SystemData;
            this.DataContext = SysData;
        }

        private void syspanel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // This tests the new IsVisible value in e, so the monitor also stops while a parent,
            // such as the main window, hides this control.
            if ((bool)e.NewValue)
            {
                Monitor.Start();
                // The monitor starts whenever the control becomes visible. Scaling and focus only
                // run if this control's own Visibility is Visible.
                if (this.Visibility == Visibility.Visible)
                {
                    // Render priority queues the text scaling and focus until after the current
                    // layout pass, so the text blocks and the toggle button exist in the visual
                    // tree.
                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, (Action)(() =>
                    {
                        TextScaleFactor.ScaleTransformTextBlocks(this);
                        Keyboard.Focus(ToggleButtonExp);
                    }));
                }
            }
            else
            {
                Monitor.Stop();
            }
        }

        private void syspanel_Unloaded(object sender, RoutedEventArgs e)
        {
            Monitor.Stop();
        }

        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            Sort(sender);
        }

        // Common sorting method
        private void Sort(object sender)
        {
            // Any failure, such as a header whose template has no ArrowGrid or whose column header
            // is not a TextBlock, is swallowed, and the current sort stays as it was.
            try
            {
                // Find the hosting physical list view for the sender (column header)
                ListView lv = UtilityVisual.FindParent<ListView>((DependencyObject)sender);
                GridViewColumnHeader gvch = sender as GridViewColumnHeader;

                if (gvch != null) // null means we were not clicked in the header
                {
                    string columnsHeader = gvch.Content.ToString().Trim();
                    Grid arrowGrid = (Grid)gvch.Template.FindName("ArrowGrid", gvch);
                    arrowGrid.Visibility = Visibility.Visible; // <- always show this one

                    // Default the current direction to ascending
                    System.ComponentModel.ListSortDirection direction = System.ComponentModel.ListSortDirection.Ascending;

                    // Did we notice a click on the SAME column... If so we need to toggle the sort and change the 
                    // chevron direction for the column
                    if ((gvch.Tag as string) == "Ascending")
                    {
                        direction = System.ComponentModel.ListSortDirection.Descending;
                        gvch.Tag = "Descending";
                    }
                    else
                    {
                        gvch.Tag = "Ascending";
                    }

                    // The header is a TextBlock in the HEADER STACKPANEL!
                    string sortHeader = ((TextBlock)gvch.Column.Header).Text.ToString();

                    // Fix up the names
                    if (lv != null)
                    {
                        System.ComponentModel.ICollectionView dataView = CollectionViewSource.GetDefaultView(lv.ItemsSource);

                        dataView.SortDescriptions.Clear();
                        // Header captions are mapped to property names for SortDescription. Other
                        // captions must already equal a MonitoredProcess property name, or the
                        // sort fails.
                        sortHeader = sortHeader == "PID" ? "Pid" : sortHeader;
                        sortHeader = sortHeader == "Date" ? "CreatedAt" : sortHeader;
                        sortHeader = sortHeader == "% Available" ? "Affinity" : sortHeader;
                        dataView.SortDescriptions.Add(new System.ComponentModel.SortDescription(sortHeader, direction));
                        dataView.Refresh();

                        // The arrow on the clicked header was made visible above, and this hides
                        // the arrows on all other headers.
                        UpdateArrows(gvch, lv);
                        GenerateHeaderAccessibilityName(gvch);
                    }
                }
            }
            catch (Exception)
            {
                // Sorry, just dont sort...
            }
        }

        private static void GenerateHeaderAccessibilityName(GridViewColumnHeader header)
        {
            // This gives an accessible name such as "PID Column Header Ascending", taken from the
            // Tag just set by Sort.
            string name = $"{((TextBlock)header.Column.Header).Text.ToString()} Column Header {header.Tag}";
            AutomationProperties.SetName(((TextBlock)header.Column.Header), name);

            AutomationPeer infoAP = UIElementAutomationPeer.FromElement(((TextBlock)header.Column.Header));
            // Raising LiveRegionChanged lets screen readers announce the new sort direction. There
            // is no peer if none has been created for the text block yet, and then nothing is
            // raised.
            infoAP?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }

        // Iterate through all column headers and just make the one we sorted on visible, the rest
        // should be hidden
        private void UpdateArrows(GridViewColumnHeader sortedHeader, ListView lv)
        {
            foreach (GridViewColumnHeader lvGCH in UtilityVisual.FindVisualChildren<GridViewColumnHeader>(lv))
            {
                // Headers with no content, such as the filler header a GridView adds, are skipped.
                if (lvGCH.Content != null && sortedHeader.Content != null)
                {
                    // Only consider the other columns
                    if (((TextBlock)lvGCH.Column.Header).Text.ToString() != ((TextBlock)sortedHeader.Column.Header).Text.ToString())
                    {
                        Grid arrowGrid = (Grid)lvGCH.Template.FindName("ArrowGrid", lvGCH);
                        arrowGrid.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }

        private void AffinnityStringControlDisplay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Controls.AffinnityStringControlDisplay affinityDisplay = (Controls.AffinnityStringControlDisplay)sender;
            // The dialog gets the display string and both affinity values from the clicked
            // control, so it shows the same affinity as that row.
            Tuner.Windows.AffinityMapWindow wndAffinityMap = new Tuner.Windows.AffinityMapWindow(affinityDisplay.DisplayString, affinityDisplay.GroupAffinity, affinityDisplay.AppAffinity);
            wndAffinityMap.Owner = MainWindow.GetMainWindow();
            wndAffinityMap.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // ShowDialog blocks until the map window closes. CenterOwner places it over the main
            // window.
            wndAffinityMap.ShowDialog();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void GridViewColumnHeader_KeyUp(object sender, KeyEventArgs e)
        {
            // Need to also perform a sort for keyboard nav.
            if (e.Key == Key.Return || e.Key == Key.Space)
            {
                // Return or Space runs the same sort as a mouse click. Marking the event handled
                // stops it from reaching parent elements.
                Sort(sender);
                e.Handled = true;
            }
        }

    }
}
