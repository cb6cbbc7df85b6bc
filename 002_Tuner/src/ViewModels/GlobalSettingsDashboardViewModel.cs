using Tuner.Common;
using Tuner.Optimization;
using Tuner.Services.Navigation;
using Tuner.Settings;
using System;
using System.Windows.Input;

namespace Tuner.ViewModels
{
	/// <summary>
	/// Summarises power plan, visual effects and firmware state as display names for the dashboard
	/// tile.
	/// </summary>
	public class GlobalSettingsDashboardViewModel : ViewModelBase
	{
		private string powerManagementName;
		private string visualEffectsName;
		private string biosStateName;

		public ICommand NavigateToGlobalSettingsViewCommand { get; set; }
		public string PowerManagementName
		{ 
			get { return powerManagementName; }
			set
			{
				powerManagementName = value;
				OnPropertyChanged(nameof(PowerManagementName));
			}
		}
		public string VisualEffectsName
		{
			get { return visualEffectsName; }
			set
			{
				visualEffectsName = value;
				OnPropertyChanged(nameof(VisualEffectsName));
			}
		}
		public string BiosStateName
		{
			get { return biosStateName; }
			set
			{
				biosStateName = value;
				OnPropertyChanged(nameof(BiosStateName));
			}
		}
		public INavigationService NavigationService { get; }
		
		public GlobalSettingsDashboardViewModel(INavigationService navigationService)
		{
			LoadSettings();
			NavigateToGlobalSettingsViewCommand = new RelayCommand(NavigateToGlobalSettingsView);
			NavigationService = navigationService;
		}
		/// <summary>
		/// Public so the tile can be reloaded after settings change; each step only sets its name
		/// when it finds a match.
		/// </summary>
		public void LoadSettings()
		{
			GetDefaultPowerScheme();
			GetVisualEffectsMode();
			GetBiosState();
		}
		/// <summary>
		/// A non-blank parameter is passed on so the settings page can open on that property; null
		/// or whitespace becomes an empty string.
		/// </summary>
		private void NavigateToGlobalSettingsView(object obj)
		{
			// If there's a param, navigate to that property window
			NavigationService.NavigateTo<GlobalSettingsViewViewModel>(
				obj == null || string.IsNullOrWhiteSpace(obj.ToString()) ? "" : obj.ToString());
		}
		/// <summary>
		/// A mode outside the five listed leaves the previous name, or null on first load.
		/// </summary>
		private void GetVisualEffectsMode()
		{
			// Read from settings and set the display name accordingly
			if (LocalProfiles.Instance.GlobalSettings.VisualMode == VISMODE.LetWindowsDecide)
			{
				VisualEffectsName = "Let Windows Decide";
			}
			else if (LocalProfiles.Instance.GlobalSettings.VisualMode == VISMODE.BestAppearance)
			{
				VisualEffectsName = "Best Appearance";
			}
			else if (LocalProfiles.Instance.GlobalSettings.VisualMode == VISMODE.BestPerformance)
			{
				VisualEffectsName = "Best Performance";
			}
			else if (LocalProfiles.Instance.GlobalSettings.VisualMode == VISMODE.Custom)
			{
				VisualEffectsName = "Custom";
			}
			else if (LocalProfiles.Instance.GlobalSettings.VisualMode == VISMODE.Default)
			{
				VisualEffectsName = "Default";
			}
		}
		/// <summary>
		/// Either feature enabled counts as Enabled, both disabled counts as Disabled, and any
		/// other mix, such as one Default and one Disabled, gives Default.
		/// </summary>
		private void GetBiosState()
		{
			// Left this redundant but as a warning towards any future changes
			// If hyperT or Numa are enabled then it means bios is in enabled state
			if (((LocalProfiles.Instance.GlobalSettings.HyperT == STATE.Enabled) || (LocalProfiles.Instance.GlobalSettings.NUMA == STATE.Enabled)))
			{
				BiosStateName = "Enabled";
			}
			// Both hyperT and Numa left disabled means bios is in disabled state
			else if (((LocalProfiles.Instance.GlobalSettings.HyperT == STATE.Disabled) && (LocalProfiles.Instance.GlobalSettings.NUMA == STATE.Disabled)))
			{
				BiosStateName = "Disabled";
			}
			// Otherwise bios is in default state
			else
			{
				BiosStateName = "Default";
			}
		}
		
		/// <summary>
		/// If no plan matches the active GUID the name stays unchanged; if several match, the last
		/// one wins.
		/// </summary>
		private void GetDefaultPowerScheme()
		{
			// Power Plans
			Guid activeplanguid = PowerSettings.Instance.GetActivePowerSchemeGuid();
			foreach (var plan in PowerSettings.Instance.PowerPlans)
			{
				if (activeplanguid.Equals(plan.guid))
				{
					PowerManagementName = plan.name;
				}
			}
		}
	}
}
