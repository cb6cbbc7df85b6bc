using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Tuner.Common;
using Tuner.Events;
using Tuner.Models;
using Tuner.Services.Navigation;

namespace Tuner.ViewModels
{
	public class AlertNoticeViewModel : ViewModelBase
	{
		// Command to make sure we navigate to the alerts view first
		public ICommand NavigateToAlertViewCommand { get; set; }
		
		// Queue holds all the alerts for this session
		private readonly Queue<Alert> _alertQueue = new Queue<Alert>();
		
		// Public event of activity to notify the View when there's a new alert
		public EventHandler NewAlert = delegate { };
		
		// Locking key
		private readonly object _alertsLock = new object();
		
		/// <summary>
		/// Subscribes to a static event and never unsubscribes, so every instance stays reachable
		/// and keeps receiving alerts for the life of the process.
		/// </summary>
		public AlertNoticeViewModel(INavigationService navigationService)
		{
			NavigateToAlertViewCommand = new RelayCommand(NavigateToAlertView);
			EventManagerService.AddAlertEvent += AddAlertEvent;
			NavigationService = navigationService;
		}

		#region Event handlers
		
		private void NavigateToAlertView(object obj)
		{
			NavigationService.NavigateTo<AlertViewViewModel>("");
		}
		
		/// <summary>
		/// Raised for each alert; NewAlert fires for every added alert, even when the displayed one
		/// stays the same.
		/// </summary>
		private void AddAlertEvent(object sender, AlertEventArgs eventArgs)
		{
			AddAlert(eventArgs.Alert);
			NewAlert.Invoke(this, null);
		}

		#endregion
		
		#region Data binding properties

		/// <summary>
		/// Read without the lock; it shows the oldest alert, which stays on screen until it is
		/// dismissed.
		/// </summary>
		public Alert CurrentAlert => _alertQueue.Count > 0 ? _alertQueue.Peek() : null;
		
		// Only Visible if there are any Alerts in the queue
		public Visibility ShowAlert => _alertQueue.Count > 0 ? Visibility.Visible : Visibility.Hidden;
		
		#endregion
		
		public INavigationService NavigationService { get; }
		
		// Take an alert off of the queue, thereby dismissing it. This is assumed to be called by the UI
		public Alert Dismiss()
		{
			lock (_alertsLock)
			{
				if (_alertQueue.Count == 0)
					return null;
				
				var alert = _alertQueue.Dequeue();
				HandleCurrentAlertChange();
				return alert;
			}
		}

		// Add a new alert. If it's the only one in the queue, we need to let the UI know right away
		public void AddAlert(Alert alert)
		{
			lock (_alertsLock)
			{
				// Add the new item
				_alertQueue.Enqueue(alert);
				
				// If this is the first one, force the UI to check
				if (_alertQueue.Count == 1)
					HandleCurrentAlertChange();
			}
		}

		// Helper for our Notification
		private void HandleCurrentAlertChange()
		{
			// Notify the UI of the changes
			OnPropertyChanged(nameof(CurrentAlert));
			OnPropertyChanged(nameof(ShowAlert));
		}

		/// <summary>
		/// True only when exactly one alert is queued, so dismissing it would empty the queue.
		/// </summary>
		internal bool IsOneAlert()
		{
			lock (_alertsLock)
			{
				if (_alertQueue.Count == 1)
					return true;
				
				return false;
			}
		}
	}
}
