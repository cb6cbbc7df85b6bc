/*
 * Code-behind for a WPF log view: a sortable three-column list, a modal for picking a date-range
 * filter, and a popup for choosing a report. The view model comes from App.ServiceProvider and
 * becomes the DataContext, so every filter action ends in a call to its Filter method with a start
 * and end DateTime. Preset buttons compute a range directly, while clicking a date text box
 * switches into calendar editing: one of two edit-mode flags decides whether a single calendar
 * pick sets the start or the end, and OK applies the result. Header clicks and Enter/Space both go
 * through Sort, which toggles a per-header direction kept in the header's Tag, re-sorts the
 * default collection view, hides the other headers' arrows and announces the new state to
 * assistive technology.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Tuner.Common;
using Tuner.Events;
using Tuner.ViewModels;
using ListSortDirection = System.ComponentModel.ListSortDirection;
using SortDescription = System.ComponentModel.SortDescription;
using SortDescriptionCollection = System.ComponentModel.SortDescriptionCollection;

namespace Tuner.Views
{
    /// <summary>
    /// Interaction logic for LoggingViewControl.xaml
    /// </summary>
    public partial class LoggingViewControl : UserControl
    {
        /// <summary>
        /// Fractions of the ListView width for the Name, Date and Type columns, in that index
        /// order; they sum to 0.95, so at a width of 1000 the columns get 680, 150 and 120.
        /// </summary>
        private List<double> ColumnsRatios { get; set; }
        private LoggingViewViewModel loggingViewViewModel { get; set; }
        /// <summary>
        /// Only the PreviewMouseDown handlers set these, and they set exactly one to true; while
        /// both are false, calendar selection changes are ignored.
        /// </summary>
        private bool IsStartDateOnEditMode = false;
        private bool IsEndDateOnEditMode = false;
        public LoggingViewControl()
        {
            this.InitializeComponent();
            ColumnsRatios = new List<double> { 0.68, 0.15, 0.12 };
            // Copies each column's current ActualWidth into Width so every column starts with an
            // explicit width.
            foreach (var column in ((GridView)LoggingViewListView.View).Columns)
            {
                column.Width = column.ActualWidth;
            }
            // Kept in a field so the date handlers can call Filter and read the current filter
            // bounds.
            loggingViewViewModel = App.ServiceProvider.GetRequiredService<LoggingViewViewModel>();
            DataContext = loggingViewViewModel;
            EventManagerService.ChangeSystemFontSizeEvent += ChangeSystemFontSizeEvent;
        }

        /// <summary>
        /// Re-applies text scaling to every text block under this control whenever the system
        /// font-size event fires.
        /// </summary>
        private void ChangeSystemFontSizeEvent(object sender, double e)
        {
            TextScaleFactor.ScaleTransformTextBlocks(this);
        }
        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            Sort(sender);
        }

        /// <summary>
        /// Shared by mouse clicks and Enter/Space on a header; sender must be a
        /// GridViewColumnHeader inside a ListView, and headers with no Column are skipped.
        /// </summary>
        private void Sort(object sender)
        {
            ListView lv = UtilityVisual.FindParent<ListView>((DependencyObject)sender);
            GridViewColumnHeader header = sender as GridViewColumnHeader;
            if (header?.Column != null)
            {
                // The header template must contain an element named ArrowGrid, since the cast and
                // Visibility assignment assume it exists.
                Grid arrowGrid = (Grid)header.Template.FindName("ArrowGrid", header);
                arrowGrid.Visibility = Visibility.Visible;
                ListSortDirection direction = ListSortDirection.Ascending;
                // The direction lives in the header's Tag: an untagged header sorts Ascending
                // first, then each click alternates Descending, Ascending and so on.
                if (header.Tag as string == "Ascending")
                {
                    direction = ListSortDirection.Descending;
                    header.Tag = "Descending";
                }
                else
                {
                    header.Tag = "Ascending";
                }
                // The header's TextBlock text is used as the sort property name, so a renamed
                // header changes what is sorted.
                string sColumn = ((TextBlock)header.Column.Header).Text.ToString();
                // Sorting goes through the default view of the ItemsSource, so any other control
                // bound to that same default view sees the new order too.
                System.ComponentModel.ICollectionView dataView = System.Windows.Data.CollectionViewSource.GetDefaultView(lv.ItemsSource);
                // Clearing first keeps sorting to a single column; the previous column's order is
                // dropped.
                dataView.SortDescriptions.Clear();
                // The "Date" header shows CreatedAt and the "Type" header Severity, so they map to
                // those property names. "Name" already matches its bound property.
                sColumn = sColumn == "Date" ? "CreatedAt" : sColumn == "Type" ? "Severity" : sColumn;
                dataView.SortDescriptions.Add(new SortDescription(sColumn, direction));
                dataView.Refresh();

                // Runs after the clicked header's arrow is made visible, so only that header keeps
                // a visible arrow.
                UpdateArrows(header, lv);
                GenerateHeaderAccessibilityName(header);
            }
        }

        /// <summary>
        /// Builds a name such as "Date Column Header Descending" from the header text and the Tag
        /// just set by Sort, then raises LiveRegionChanged so screen readers can announce it.
        /// </summary>
        private static void GenerateHeaderAccessibilityName(GridViewColumnHeader header)
        {
            string accessibleName = string.Format("{0} Column Header {1}", ((TextBlock)header.Column.Header).Text.ToString(), header.Tag);
            AutomationProperties.SetName((TextBlock)header.Column.Header, accessibleName);
            AutomationPeer automationPeer = UIElementAutomationPeer.FromElement((TextBlock)header.Column.Header);
            if (automationPeer != null) automationPeer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }

        private void UpdateArrows(GridViewColumnHeader sortedHeader, ListView lv)
        {
            List<GridViewColumnHeader> headers = UtilityVisual.FindVisualChildren<GridViewColumnHeader>(lv);
            foreach (GridViewColumnHeader header in headers)
            {
                // Headers are compared by their TextBlock text, and headers without Content are
                // left alone.
                if (header.Content != null && sortedHeader.Content != null && ((TextBlock)header.Column.Header).Text.ToString() != ((TextBlock)sortedHeader.Column.Header).Text.ToString())
                {
                    Grid arrowGrid = (Grid)header.Template.FindName("ArrowGrid", header);
                    arrowGrid.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Recomputes each column's width from its ratio on every resize, matching columns by
        /// header text; a header other than Name, Date or Type keeps its width. Each ratio is then
        /// read back from the width just assigned.
        /// </summary>
        private void ListView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is ListView && (sender as ListView).View is GridView gridView)
            {
                var actualWidth = ((ListView)sender).ActualWidth;
                foreach (var column in gridView.Columns)
                {
                    if (((TextBlock)column.Header).Text.Equals("Name"))
                    {
                        column.Width = actualWidth * ColumnsRatios[0];
                        ColumnsRatios[0] = (column.Width / actualWidth);
                    }
                    if (((TextBlock)column.Header).Text.Equals("Date"))
                    {
                        column.Width = actualWidth * ColumnsRatios[1];
                        ColumnsRatios[1] = (column.Width / actualWidth);
                    }
                    if (((TextBlock)column.Header).Text.Equals("Type"))
                    {
                        column.Width = actualWidth * ColumnsRatios[2];
                        ColumnsRatios[2] = (column.Width / actualWidth);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the view model again from the service provider and loads the alerts once the
        /// control is loaded.
        /// </summary>
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var loggingViewViewModel = App.ServiceProvider.GetRequiredService<LoggingViewViewModel>();
            await loggingViewViewModel.LoadAlertsAsync();
        }

        private void OpenModalButton_Click(object sender, RoutedEventArgs e)
        {
            this.ModalPopup.IsOpen = true;
        }

        private void CloseModalButton_Click(object sender, RoutedEventArgs e)
        {
            this.ModalPopup.IsOpen = false;
        }
        /// <summary>
        /// The range is one whole day: midnight today up to the last tick before tomorrow,
        /// 23:59:59.9999999.
        /// </summary>
        private void TodayButton_Click(object sender, RoutedEventArgs e)
        {
            var startDate = DateTime.Today;
            StartDateSelected = startDate;
            EndDateSelected = startDate.AddDays(1).AddTicks(-1);


            loggingViewViewModel.Filter(StartDateSelected, EndDateSelected);
            // Mirrors the range into the text boxes and clears the calendar selection.
            SetDates(StartDateSelected, EndDateSelected);
        }
        private void YesterdayButton_Click(object sender, RoutedEventArgs e)
        {
            var yesterday = DateTime.Today.AddDays(-1);
            StartDateSelected = yesterday;
            EndDateSelected = yesterday.AddDays(1).AddTicks(-1);


            loggingViewViewModel.Filter(StartDateSelected, EndDateSelected);
            SetDates(StartDateSelected, EndDateSelected);
        }
        private void Past7DaysButton_Click(object sender, RoutedEventArgs e)
        {
            // If today is day D, the end is D at 23:59:59.9999999 and the start is day D-7 at the
            // same time, so the range is the final tick of D-7 plus all of days D-6 through D.
            DateTime endDate = DateTime.Today.AddDays(1).AddTicks(-1); // End of today (23:59:59:9999999)
            DateTime startDate = endDate.AddDays(-7);                  // 7 days before today's end

            StartDateSelected = startDate;
            EndDateSelected = endDate;

            loggingViewViewModel.Filter(StartDateSelected, EndDateSelected);
            SetDates(StartDateSelected, EndDateSelected);
        }

        private void Past30DaysButton_Click(object sender, RoutedEventArgs e)
        {
            DateTime endDate = DateTime.Today.AddDays(1).AddTicks(-1); // End of today (23:59:59:9999999)
            DateTime startDate = endDate.AddDays(-30);                  // 30 days before today's end

            StartDateSelected = startDate;
            EndDateSelected = endDate;

            loggingViewViewModel.Filter(StartDateSelected, EndDateSelected);
            SetDates(StartDateSelected, EndDateSelected);
        }
        private void Past3MonthsButton_Click(object sender, RoutedEventArgs e)
        {
            DateTime endDate = DateTime.Today.AddDays(1).AddTicks(-1); // End of today (23:59:59:9999999)
            // AddMonths clamps to the last valid day of the target month, so the start can land a
            // few days later than a simple day count would give.
            DateTime startDate = endDate.AddMonths(-3);                  // 3 months before today

            StartDateSelected = startDate;
            EndDateSelected = endDate;

            loggingViewViewModel.Filter(StartDateSelected, EndDateSelected);
            SetDates(StartDateSelected, EndDateSelected);
        }
        private void Past6MonthsButton_Click(object sender, RoutedEventArgs e)
        {
            DateTime endDate = DateTime.Today.AddDays(1).AddTicks(-1); // End of today (23:59:59:9999999)
            DateTime startDate = endDate.AddMonths(-6);                  // 6 months before today

            StartDateSelected = startDate;
            EndDateSelected = endDate;

            loggingViewViewModel.Filter(StartDateSelected, EndDateSelected);
            SetDates(StartDateSelected, EndDateSelected);
        }

        private void Past12MonthsButton_Click(object sender, RoutedEventArgs e)
        {
            DateTime endDate = DateTime.Today.AddDays(1).AddTicks(-1); // End of today (23:59:59:9999999)
            DateTime startDate = endDate.AddMonths(-12);                  // 12 months before today

            StartDateSelected = startDate;
            EndDateSelected = endDate;

            loggingViewViewModel.Filter(StartDateSelected, EndDateSelected);
            SetDates(StartDateSelected, EndDateSelected);
        }

        /// <summary>
        /// Passes DateTime.MinValue as both bounds and blanks the boxes and calendar.
        /// StartDateSelected and EndDateSelected are left unchanged, so a later OK re-applies the
        /// previous range.
        /// </summary>
        private void ClearDatesButton_Click(object sender, RoutedEventArgs e)
        {
            DateTime minDate = DateTime.MinValue;
            loggingViewViewModel.Filter(minDate, minDate);

            StartDateTextBox.Text = string.Empty;
            EndDateTextBox.Text = string.Empty;

            StartCalendarControl.SelectedDate = null;
            StartCalendarControl.UpdateLayout();
        }
        /// <summary>
        /// Snapshots of the view model's filter bounds, taken when calendar editing begins.
        /// </summary>
        private DateTime PreviousStartDateSelected { get; set; }
        private DateTime PreviousEndDateSelected { get; set; }
        private DateTime StartDateSelected { get; set; }
        private DateTime EndDateSelected { get; set; }

        /// <summary>
        /// A multi-day selection sets both bounds from its earliest and latest day, with the end
        /// pushed to that day's last tick. A single day sets only the bound named by the edit-mode
        /// flag. Empty selections, such as those raised by SelectedDates.Clear(), change nothing.
        /// </summary>
        private void StartCalendarControl_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsStartDateOnEditMode)
            {
                if (StartCalendarControl.SelectedDates.Count > 0)
                {
                    if (StartCalendarControl.SelectedDates.Count > 1)
                    {
                        StartDateSelected = StartCalendarControl.SelectedDates.Min();
                        EndDateSelected = StartCalendarControl.SelectedDates.Max().AddDays(1).AddTicks(-1);

                        StartDateTextBox.Text = StartDateSelected.ToShortDateString();
                        EndDateTextBox.Text = EndDateSelected.ToShortDateString();
                    }
                    else
                    {
                        StartDateSelected = StartCalendarControl.SelectedDates.Min();
                        StartDateTextBox.Text = StartDateSelected.ToShortDateString();
                    }
                }
            }
            else if (IsEndDateOnEditMode)
            {
                if (StartCalendarControl.SelectedDates.Count > 0)
                {
                    if (StartCalendarControl.SelectedDates.Count > 1)
                    {
                        StartDateSelected = StartCalendarControl.SelectedDates.Min();
                        EndDateSelected = StartCalendarControl.SelectedDates.Max().AddDays(1).AddTicks(-1);

                        StartDateTextBox.Text = StartDateSelected.ToShortDateString();
                        EndDateTextBox.Text = EndDateSelected.ToShortDateString();
                    }
                    else
                    {
                        // A single end pick is stored at midnight; OkButton_Click later moves it
                        // to the end of that day.
                        EndDateSelected = StartCalendarControl.SelectedDates.Min();
                        EndDateTextBox.Text = EndDateSelected.ToShortDateString();
                    }
                }
            }
        }
        /// <summary>
        /// Returns to the preset buttons without calling Filter.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.StartCalendarControl.Visibility = Visibility.Collapsed;
            this.DateRangeButtonStack.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Every opening of the modal starts on the preset buttons with the calendar hidden,
        /// whatever state it was closed in.
        /// </summary>
        private void ModalPopup_Opened(object sender, EventArgs e)
        {
            this.StartCalendarControl.Visibility = Visibility.Collapsed;
            this.DateRangeButtonStack.Visibility = Visibility.Visible;
            this.CalendarViewStack.Visibility = Visibility.Collapsed;

            StartDateTextBox.Focus();
        }

        /// <summary>
        /// Applies the bounds held in the fields; the text boxes were already updated by the
        /// selection handler.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // SpecifyKind only relabels the values as local time; the ticks are unchanged.
            StartDateSelected = DateTime.SpecifyKind(StartDateSelected, DateTimeKind.Local);
            EndDateSelected = DateTime.SpecifyKind(EndDateSelected, DateTimeKind.Local);

            // Moves the end to the last tick of its day, so a midnight end from a single pick
            // covers that whole day, and an end that is already 23:59:59.9999999 stays the same.
            EndDateSelected = EndDateSelected.Date.AddDays(1).AddTicks(-1);
            loggingViewViewModel.Filter(StartDateSelected, EndDateSelected);

            this.StartCalendarControl.Visibility = Visibility.Collapsed;
            this.DateRangeButtonStack.Visibility = Visibility.Visible;
            this.CalendarViewStack.Visibility = Visibility.Collapsed;

            // Focus goes back to the text box that opened the calendar, so keyboard users return
            // to where they started.
            if (IsStartDateOnEditMode)
            {
                StartDateTextBox.Focus();
            }
            else if (IsEndDateOnEditMode)
            {
                EndDateTextBox.Focus();
            }

        }
        /// <summary>
        /// Leaves the calendar without calling Filter and restores focus like OK does.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.StartCalendarControl.Visibility = Visibility.Collapsed;
            this.DateRangeButtonStack.Visibility = Visibility.Visible;
            this.CalendarViewStack.Visibility = Visibility.Collapsed;

            if (IsStartDateOnEditMode)
            {
                StartDateTextBox.Focus();
            }
            else if (IsEndDateOnEditMode)
            {
                EndDateTextBox.Focus();
            }
        }

        private void ReportSelector_Click(object sender, RoutedEventArgs e)
        {
            ReportSelectorPopup.IsOpen = true;
        }

        /// <summary>
        /// The button's Tag must parse as an int that matches an option's Value. The popup closes
        /// for any button with a Tag, even when parsing fails or no option matches.
        /// </summary>
        private void ReportSelectorOption_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag != null)
            {
                if (int.TryParse(button.Tag.ToString(), out int reportCode))
                {
                    if (DataContext is LoggingViewViewModel viewModel)
                    {
                        var option = viewModel.ReportOptions.FirstOrDefault(o => o.Value == reportCode);
                        if (option != null)
                        {
                            viewModel.SelectedReport = option;
                        }
                    }
                }
                ReportSelectorPopup.IsOpen = false;
            }
        }
        /// <summary>
        /// Moves focus to the first option's button for keyboard use; if the container has not been
        /// generated yet, or its first visual child is not a Button, focus is left as is.
        /// </summary>
        private void ReportSelectorPopup_Opened(object sender, EventArgs e)
        {
            if (this.ReportOptionsItemsControl.Items.Count > 0)
            {
                var firstItem = ReportOptionsItemsControl.ItemContainerGenerator.ContainerFromIndex(0);
                if (firstItem != null)
                {
                    var button = VisualTreeHelper.GetChild(firstItem, 0) as Button;
                    button?.Focus();
                }
            }
        }

        /// <summary>
        /// Returns focus to the button that opened the popup.
        /// </summary>
        private void ReportSelectorPopup_Closed(object sender, EventArgs e)
        {
            ReportSelectorButton.Focus();
        }

        private void SetDates(DateTime startDate, DateTime endDate)
        {
            StartDateTextBox.Text = startDate.ToShortDateString();
            EndDateTextBox.Text = endDate.ToShortDateString();
            // Clearing the selection raises SelectedDatesChanged with zero dates, which that
            // handler ignores, so the text just written stays.
            StartCalendarControl.SelectedDate = null;
            StartCalendarControl.UpdateLayout();
        }

        /// <summary>
        /// Marks the start bound for editing, then clears the old selection before the calendar is
        /// shown, so the first new pick is not merged with an earlier one.
        /// </summary>
        private void StartDateTextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            IsStartDateOnEditMode = true;
            IsEndDateOnEditMode = false;
            StartCalendarControl.SelectedDates.Clear();

            PreviousStartDateSelected = loggingViewViewModel.StartDateFilter;
            PreviousEndDateSelected = loggingViewViewModel.EndDateFilter;

            this.StartCalendarControl.Visibility = Visibility.Visible;
            this.DateRangeButtonStack.Visibility = Visibility.Collapsed;
            this.CalendarViewStack.Visibility = Visibility.Visible;

            StartCalendarControl.Focus();
        }

        /// <summary>
        /// Same as the start-box handler, except that a single calendar pick now sets the end
        /// bound.
        /// </summary>
        private void EndDateTextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            IsStartDateOnEditMode = false;
            IsEndDateOnEditMode = true;
            StartCalendarControl.SelectedDates.Clear();

            PreviousStartDateSelected = loggingViewViewModel.StartDateFilter;
            PreviousEndDateSelected = loggingViewViewModel.EndDateFilter;

            this.StartCalendarControl.Visibility = Visibility.Visible;
            this.DateRangeButtonStack.Visibility = Visibility.Collapsed;
            this.CalendarViewStack.Visibility = Visibility.Visible;

            StartCalendarControl.Focus();
        }

        /// <summary>
        /// Escape closes the modal; its Closed handler then returns focus to the open button.
        /// </summary>
        private void ModalPopup_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                ModalPopup.IsOpen = false;
            }
        }
        /// <summary>
        /// Lets Enter or Space open the calendar like a click; the null event argument is fine
        /// because the mouse handler never reads it.
        /// </summary>
        private void StartDateTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Space)
            {
                this.StartDateTextBox_PreviewMouseDown(this, null);
            }
        }

        private void EndDateTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Space)
            {
                this.EndDateTextBox_PreviewMouseDown(this, null);
            }
        }

        private void ModalPopup_Closed(object sender, EventArgs e)
        {
            this.OpenModalButton.Focus();
        }

        private void ReportSelectorPopup_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                ReportSelectorPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// Marks the key handled so Enter/Space on a header does not also trigger other handlers up
        /// the tree.
        /// </summary>
        private void GridViewColumnHeader_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Space)
            {
                Sort(sender);
                e.Handled = true;
            }
        }
        /// <summary>
        /// Runs on every IsVisible change but acts only while this control's Visibility is Visible.
        /// </summary>
        private void UserControlGenericName_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.Visibility == Visibility.Visible)
            {
                // Delay after visibility changes so Focus is applied after the prior control
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Text is rescaled on each show so font-size changes made while the control
                    // was hidden take effect.
                    TextScaleFactor.ScaleTransformTextBlocks(this);
                    Keyboard.Focus(this.OpenModalButton);
                }), DispatcherPriority.Render);
            }
        }
        /// <summary>
        /// Content inside a collapsed expander is scaled when it is expanded; the content is
        /// expected to be a StackPanel.
        /// </summary>
        private void Expander_Expanded(object sender, RoutedEventArgs e)
        {
            if (sender is Expander myExpander)
            {
                var stackPanel = myExpander.Content as StackPanel;
                TextScaleFactor.ScaleTransformTextBlocksInUIElementCollection(stackPanel.Children);
            }
        }
    }
}
