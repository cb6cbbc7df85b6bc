using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using OfficeOpenXml;
using Tuner.Common;
using Tuner.Events;
using Tuner.Models;
using Tuner.Utils;

namespace Tuner.ViewModels
{
	/// <summary>
	/// Alert log, newest first, filtered by date and exportable as an xlsx report or CSV.
	/// </summary>
	public class LoggingViewViewModel : ViewModelBase
	{
		private readonly object lockKey = new object();

		private ObservableCollection<Alert> alerts;
		public ObservableCollection<Alert> Alerts
		{
			get { return alerts; }
			set
			{ 
				alerts = value; 
				OnPropertyChanged(nameof(Alerts));
			}
		}
		public ICommand DownloadCommand { get; set; }
		public DateTime StartDateFilter { get; set; }
		public DateTime EndDateFilter { get; set; }
		public DateTime StartDate { get; set; }
		public DateTime EndDate { get; set; }
		private ICollectionView AlertCollectionView { get; set; }
		private string dateFilterDisplayStatus;
		public string DateFilterDisplayStatus
		{
			get { return dateFilterDisplayStatus; }
			set
			{
				dateFilterDisplayStatus = value;
				OnPropertyChanged(nameof(DateFilterDisplayStatus));
			}
		}
		/// <summary>
		/// The default label and code 5 are kept together here; nothing in this class maps codes to
		/// periods.
		/// </summary>
		private string _timePeriodDisplayStatus = "1 month";
		private int _selectedTimePeriodCode = 5;

		public LoggingViewViewModel()
		{
			Alerts = new ObservableCollection<Alert>();

			_selectedReport = new ReportOption { Name = "Report", Value = 1 };
			// The filter sits on the default view, so every binding to Alerts and every export
			// through AlertCollectionView sees the same filtering.
			AlertCollectionView = CollectionViewSource.GetDefaultView(Alerts);
			AlertCollectionView.Filter = AlertFilter;
			// Lets the collection be changed off the UI thread as long as writers take lockKey.
			BindingOperations.EnableCollectionSynchronization(Alerts, lockKey);
			
			// Static subscription with no unsubscribe; the instance lives as long as the event
			// source.
			EventManagerService.AddAlertEvent += AddAlertEvent;
			
			DownloadCommand = new RelayCommand(TriggerDownload);
			SetDateFilterDisplayStatus();
		}
		/// <summary>
		/// With no filter set both bounds stay MinValue, so AlertFilter lets every alert through,
		/// including the ones raised later.
		/// </summary>
		private void SetDateFilterDisplayStatus()
		{
			// This covers the scenario where we're loading from the conf file
			// Doing it this way so we don't have to modify the apply filter function
			if(StartDateFilter == DateTime.MinValue && EndDateFilter == DateTime.MinValue)
			{
				DateFilterDisplayStatus = "Any Date";
			}
			else
            {
				// Show filter status
				DateFilterDisplayStatus = StartDateFilter.ToShortDateString() + " - " + EndDateFilter.ToShortDateString();
			}
		}
		/// <summary>
		/// An item that is not an Alert would throw here, since the cast result is not checked for
		/// null.
		/// </summary>
		private bool AlertFilter(object obj)
		{
			// If there's no date filter, return true for every item
			if(StartDateFilter == DateTime.MinValue && EndDateFilter == DateTime.MinValue)
            {
				return true;
			}
			// If not filter by dates
			else
			{
				var alert = obj as Alert;
				// Both ends inclusive; an end date at midnight drops the alerts from later that
				// same day. Alerts are stamped in UTC and the picked dates are local.
				var createdAt = alert.CreatedAt.ToLocalTime();
				return (createdAt >= StartDateFilter && createdAt <= EndDateFilter);
			}
		}
		/// <summary>
		/// Order matters: the dates are stored before the status text is built and before the view
		/// is refreshed.
		/// </summary>
		public void Filter(DateTime startDate, DateTime endDate)
		{
			StartDateFilter = startDate;
			EndDateFilter = endDate;
			
			// Update date filter status
			SetDateFilterDisplayStatus();

			// Force the filter to render
			AlertCollectionView.Refresh();
		}

		#region Time Period
		public string TimePeriodDisplayStatus
		{
			get { return _timePeriodDisplayStatus; }
			set
			{
				if (_timePeriodDisplayStatus != value)
				{
					_timePeriodDisplayStatus = value;
					OnPropertyChanged(nameof(TimePeriodDisplayStatus));
				}
			}
		}
		
		public int SelectedTimePeriodCode
		{
			get { return _selectedTimePeriodCode; }
			set
			{
				if (_selectedTimePeriodCode != value)
				{
					_selectedTimePeriodCode = value;
					OnPropertyChanged(nameof(SelectedTimePeriodCode));
				}
			}
		}
		#endregion

		#region Report
		// List of reports to display
		private ObservableCollection<ReportOption> _reportOptions;
		public ObservableCollection<ReportOption> ReportOptions
		{
			get
			{
				if (_reportOptions == null)
				{
					// Initialize the collection only on first get
					_reportOptions = new ObservableCollection<ReportOption>
					{ 
						new ReportOption { Name = "Report", Value = 1 },
						new ReportOption { Name = "Logs", Value = 2 }
					};
				}
				return _reportOptions;
			}
		}

		private ReportOption _selectedReport;
		public ReportOption SelectedReport
		{
			get { return _selectedReport; }
			set
			{
				if (!ReferenceEquals(_selectedReport, value))
				{
					_selectedReport = value;
					OnPropertyChanged(nameof(SelectedReport));
				}
			}
		}

		public class ReportOption
		{
			public string Name { get; set; }
			public int Value { get; set; }
		}
		
		private void TriggerDownload(object obj)
		{
			// REPORT
			if (_selectedReport?.Value == 1)
			{
				var manager = new DownloadManager(DownloadReport);
				var options = new DownloadManager.SaveOptions
				{
					Title = "Save Report As",
					DefaultFileName = $"Report_{DateTime.Now:yyyyMMdd}",
					DefaultExtension = ".xlsx",
					Filter = "Excel Files (*.xlsx)|*.xlsx|All files (*.*)|*.*",
					SuccessMessage = "Report saved successfully! Would you like to open the file location?",
					ErrorMessage = "Failed to save report"
				};

				// Not awaited, so exceptions rethrown by SaveAsync are not observed here.
				manager.SaveAsync(options);
			}
			// LOGS
			else if (_selectedReport?.Value == 2)
			{
				var manager = new DownloadManager(DownloadLogs);
				var options = new DownloadManager.SaveOptions
				{
					Title = "Save Logs As",
					DefaultFileName = $"Logs_{DateTime.Now:yyyyMMdd}",
					DefaultExtension = ".csv",
					Filter = "CSV files (*.csv)|*.csv",
					SuccessMessage = "Logs saved successfully! Would you like to open the file location?",
					ErrorMessage = "Failed to save report"
				};

				manager.SaveAsync(options);
			}

		}
		/// <summary>
		/// Exports only the rows the date filter lets through; Name and Remedy are quoted, and the
		/// hour uses a 12-hour clock with AM/PM.
		/// </summary>
		private async Task<byte[]> DownloadLogs()
        {
			// Build the string
			var csv = new StringBuilder();
			
			// Add header line
			csv.AppendLine("Name,Remedy,CreatedAt,Severity");
			
			// Add each alert
			var alerts = AlertCollectionView.Cast<Alert>().ToList();
			foreach (var alert in alerts)
			{
				csv.AppendLine(
					$"\"{alert.Name?.Replace("\"", "\"\"")}\",\"{alert.Remedy?.Replace("\"", "\"\"")}\"," +
					$"{alert.CreatedAt:yyyy/MM/dd hh:mm:ss tt}," +
					$"{alert.Severity}");
			}
			
			// Return the bytes
			return Encoding.UTF8.GetBytes(csv.ToString());
		}
		/// <summary>
		/// With the bounds set to 1, this writes 0 into A1 only.
		/// </summary>
		private void FillSheetWithZeros(ExcelWorksheet sheet)
		{
			int startRow = 1;
			int startCol = 1;
			int rows = 1;
			int columns = 1;

			for (int row = startRow; row <= rows; row++)
			{
				for (int col = startCol; col <= columns; col++)
				{
					sheet.Cells[row, col].Value = 0;
				}
			}
		}

		/// <summary>
		/// Sheets must exist and be populated before CreateHelperColumns lays out the data the
		/// charts use.
		/// </summary>
		private async Task<byte[]> DownloadReport()
		{
			// With no date filter the report runs up to the moment of the download.
			var dateRange = new DateRange(StartDateFilter, EndDateFilter == DateTime.MinValue ? DateTime.Now : EndDateFilter);
			var exportControl = new ExportToExcelControl(dateRange);

			using (var package = new ExcelPackage())
			{
			    // ---------------- SHEETS ----------------
			    var dashboard = package.Workbook.Worksheets.Add("Dashboard");
			    var systemDataSheet = package.Workbook.Worksheets.Add("SystemData");

			    var sysHasData = await exportControl.PopulateSystemData(systemDataSheet);

			    var appsDataSheet = package.Workbook.Worksheets.Add("AppsData");
			    var appsHasData = await exportControl.PopulateAppsData(appsDataSheet);

				// If there's no data at all then stop the download process
				if (!sysHasData && !appsHasData)
				{
					return new byte[] { };
				}
				
			    // IMPORTANT: always prepare data layout first
			    exportControl.CreateHelperColumns(dashboard, systemDataSheet, appsDataSheet, appsHasData);

			    // ---------------- APPS UI ----------------
			    if (appsHasData)
			    {
			        exportControl.BuildAppsCharts(appsDataSheet, package);
			        exportControl.AddAppDropdowns(appsDataSheet);
			    }

			    // ---------------- CHARTS ----------------
			    exportControl.BuildSystemDashboardCharts(dashboard, systemDataSheet, package);

			    if (appsHasData)
			        exportControl.BuildAppsDashboardCharts(dashboard, appsDataSheet, package);

			    // ---------------- SAVE ----------------
			    return package.GetAsByteArray();
			}
		}

		private bool alertsLoaded;

		/// <summary>
		/// Loads only the 20 newest alerts, once: the page calls this each time it is loaded, and
		/// later alerts arrive through AddAlertEvent.
		/// </summary>
		public async Task LoadAlertsAsync()
		{
			if (alertsLoaded) return;
			alertsLoaded = true;
			using (var context = new LPTDBContext(false, false))
			{
				var alerts = await context.Alert
					.OrderByDescending(e => e.CreatedAt)
					.Take(20) // DB to Memory
					.ToListAsync();

				foreach (var alert in alerts)
				{
					Alerts.Add(alert); // Memory to UI
				}
			}
		}
		
		private void AddAlertEvent(object sender, AlertEventArgs e)
		{
			// CurrentDispatcher belongs to the raising thread, so on a worker thread this runs on
			// that thread, not on the UI thread.
			Dispatcher.CurrentDispatcher.Invoke(() =>
			{
				// Inserting at 0 keeps the newest first, the same order the database load uses.
				Alerts.Insert(0, e.Alert);
			});
		}
		#endregion

		public override string ToString()
		{
			return ViewModelType.LoggingViewViewModel.ToString();
		}

	}
}
