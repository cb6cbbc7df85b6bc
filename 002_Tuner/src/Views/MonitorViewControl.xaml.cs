/*
 * Builds the resource-monitor panel once, in the constructor, by appending MonitorGaugeControl
 * gauges to GaugesPanel: CPU (one overall gauge or one per CPU entry), then memory, storage, GPU
 * and network. Most gauges take their Percent and Device values through OneWay bindings to
 * PerfMonitor.Default, to entries of its collections, or to SystemInfo.Instance.SystemData, so
 * they follow those sources as they raise property changes. Brushes are looked up by resource key.
 * When the control becomes visible, it applies text scaling and moves keyboard focus to the
 * utilization chart.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Tuner.Controls;
using System.Windows.Data;

namespace Tuner.Views
{
	public partial class MonitorViewControl : UserControl
	{
		/// <summary>
		/// InitializeComponent must run first, because the Add methods below write into
		/// GaugesPanel, a named XAML element that exists only after it runs.
		/// </summary>
		public MonitorViewControl()
		{
			InitializeComponent();

			// The CPU choice depends only on whether AvailableCPUs has any entries: zero gives one
			// aggregate gauge, and N entries give N gauges.
			if (PerfMonitor.Default.AvailableCPUs.Count == 0)
			{
				// No per-CPU monitors found; assume we are a guest VM
				AddCPUGages();
			}
			else
			// Found per-CPU monitors, so assume we are on actual hardware
			{
				AddPhysCPUGages();
			}
			// Each Add call appends to GaugesPanel.Children, so the order of these calls is the
			// order the gauges appear in.
			AddMemoryGages();
			AddStorageGages();
			AddGPUGages();
			AddNetworkGages();
		}

		#region Methods ..............................................................................

		/// <summary>
		/// Adds one aggregate CPU gauge. Its percent comes from PerfMonitor's CPUAvg, and its
		/// device text comes from the name of the first processor in SystemData.
		/// </summary>
		private void AddCPUGages()
		{
			var PerfMon = PerfMonitor.Default;

			// Source is set explicitly, so the binding does not depend on the gauge's DataContext.
			// OneWay means the gauge never writes back to the monitor.
			var bindingForPercent = new Binding()
			{
				Source = PerfMon,
				Path = new("CPUAvg.LastValue"),
				Mode = BindingMode.OneWay,
				UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
			};

			var bindingForDevice = new Binding()
			{
				Source = SystemInfo.Instance.SystemData,
				Path = new("Processors[0].Name"),
				Mode = BindingMode.OneWay,
				UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
				TargetNullValue = "Unknown Device"
			};

			var cpuGage = new MonitorGaugeControl();
			cpuGage.GageName = "CPU";
			// SetResourceReference keeps the gauge tied to the resource key, so replacing that
			// resource later recolors the gauge; assigning a brush object would fix it.
			cpuGage.SetResourceReference(MonitorGaugeControl.Label_BrushProperty, "TextOnSecondary");
			cpuGage.SetResourceReference(MonitorGaugeControl.FG_BrushProperty, "Pink400");
			cpuGage.SetResourceReference(MonitorGaugeControl.BG_BrushProperty, "Pink400_GageBackground");
			cpuGage.SetBinding(MonitorGaugeControl.PercentProperty, bindingForPercent);
			cpuGage.SetBinding(MonitorGaugeControl.DeviceProperty, bindingForDevice);
			GaugesPanel.Children.Add(cpuGage);
		}

		/// <summary>
		/// Adds one gauge per CPU entry. Each binding's source is the entry itself: "Key" gives the
		/// device label and "Value.LastValue" gives the percent. Every gauge is named "CPU", so
		/// only the Device text tells them apart.
		/// </summary>
		private void AddPhysCPUGages()
		{
			foreach (var cpuEntry in PerfMonitor.Default.AvailableCPUs)
			{
				var bindingForPercent = new Binding()
				{
					Source = cpuEntry,
					Path = new("Value.LastValue"),
					Mode = BindingMode.OneWay,
					UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
				};

				var bindingForDevice = new Binding()
				{
					Source = cpuEntry,
					Path = new("Key"),
					Mode = BindingMode.OneWay,
					UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
					TargetNullValue = "Unknown Device"
				};

				var cpuGage = new MonitorGaugeControl();
				cpuGage.GageName = "CPU";
				cpuGage.SetResourceReference(MonitorGaugeControl.Label_BrushProperty, "TextOnSecondary");
				cpuGage.SetResourceReference(MonitorGaugeControl.FG_BrushProperty, "Pink400");
				cpuGage.SetResourceReference(MonitorGaugeControl.BG_BrushProperty, "Pink400_GageBackground");
				cpuGage.SetBinding(MonitorGaugeControl.PercentProperty, bindingForPercent);
				cpuGage.SetBinding(MonitorGaugeControl.DeviceProperty, bindingForDevice);
				GaugesPanel.Children.Add(cpuGage);
			}
		}

		/// <summary>
		/// Adds a single memory gauge. Its percent comes from MemAvg, and its device text is
		/// SystemData's Memory_String.
		/// </summary>
		private void AddMemoryGages()
		{
			var PerfMon = PerfMonitor.Default;

			var bindingForPercent = new Binding()
			{
				Source = PerfMon,
				Path = new("MemAvg.LastValue"),
				Mode = BindingMode.OneWay,
				UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
			};

			var bindingForDevice = new Binding()
			{
				Source = SystemInfo.Instance.SystemData,
				Path = new("Memory_String"),
				Mode = BindingMode.OneWay,
				UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
				TargetNullValue = "Unknown Device"
			};

			var ramGage = new MonitorGaugeControl();
			ramGage.GageName = "Memory";
			ramGage.SetResourceReference(MonitorGaugeControl.Label_BrushProperty, "TextOnSecondary");
			ramGage.SetResourceReference(MonitorGaugeControl.FG_BrushProperty, "Lime300");
			ramGage.SetResourceReference(MonitorGaugeControl.BG_BrushProperty, "Lime300_GageBackground");
			ramGage.SetBinding(MonitorGaugeControl.PercentProperty, bindingForPercent);
			ramGage.SetBinding(MonitorGaugeControl.DeviceProperty, bindingForDevice);
			GaugesPanel.Children.Add(ramGage);
		}

		/// <summary>
		/// Adds one gauge bound to the GPU averages. Unlike the other device bindings, this one
		/// sets no TargetNullValue, so a null GPUInfo.Name is passed to the gauge as null.
		/// </summary>
		private void AddOverallGraphicsGages()
		{
			var perfMonitor = PerfMonitor.Default;

			var bindingGPUPercent = new Binding()
			{
				Source = perfMonitor,
				Path = new("GPUAvg.LastValue"),
				Mode = BindingMode.OneWay,
				UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
			};

			var bindingGPUDevice = new Binding()
			{
				Source = perfMonitor,
				Path = new("GPUInfo.Name"),
				Mode = BindingMode.OneWay,
				UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
			};

			var displayGage = new MonitorGaugeControl();
			displayGage.GageName = "Graphics";
			displayGage.SetResourceReference(MonitorGaugeControl.Label_BrushProperty, "TextOnSecondary");
			displayGage.SetResourceReference(MonitorGaugeControl.FG_BrushProperty, "Cyan300");
			displayGage.SetResourceReference(MonitorGaugeControl.BG_BrushProperty, "Cyan300_GageBackground");
			displayGage.SetBinding(MonitorGaugeControl.PercentProperty, bindingGPUPercent);
			displayGage.SetBinding(MonitorGaugeControl.DeviceProperty, bindingGPUDevice);
			GaugesPanel.Children.Add(displayGage);
		}

		/// <summary>
		/// Adds one gauge per storage entry, bound the same way as the per-CPU gauges.
		/// </summary>
		private void AddStorageGages()
		{
			foreach (var storEntry in PerfMonitor.Default.AvailableStors)
			{
				var bindingForPercent = new Binding()
				{
					Source = storEntry,
					Path = new("Value.LastValue"),
					Mode = BindingMode.OneWay,
					UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
				};

				var bindingForDevice = new Binding()
				{
					Source = storEntry,
					Path = new("Key"),
					StringFormat = "[{0}]",
					Mode = BindingMode.OneWay,
					UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
					TargetNullValue = "Unknown Device"
				};

				var storGage = new MonitorGaugeControl();
				storGage.GageName = "Storage";
				storGage.SetResourceReference(MonitorGaugeControl.Label_BrushProperty, "TextOnSecondary");
				storGage.SetResourceReference(MonitorGaugeControl.FG_BrushProperty, "Orange400");
				storGage.SetResourceReference(MonitorGaugeControl.BG_BrushProperty, "Orange400_GageBackground");
				storGage.SetBinding(MonitorGaugeControl.PercentProperty, bindingForPercent);
				storGage.SetBinding(MonitorGaugeControl.DeviceProperty, bindingForDevice);
				GaugesPanel.Children.Add(storGage);
			}
		}

		/// <summary>
		/// Adds one gauge per GPU entry. Unlike the other gauges, the device text is built once
		/// here rather than bound, so later changes to GpuLuid2NameMap do not reach an existing
		/// gauge. For example, a key with no map entry gives "Unknown GPU" followed by that key.
		/// </summary>
		private void AddGPUGages()
		{
			foreach (var gpuEntry in PerfMonitor.Default.AvailableGPUs)
			{
				// LUID  (“0x00002008”)
				string luidHex = gpuEntry.Key;

				// Human-readable name captured by PerfMonitor
				string gpuName =
					PerfMonitor.Default.GpuLuid2NameMap
								 .TryGetValue(luidHex, out var mappedName) ? mappedName : "Unknown GPU";

				// Final device text shown on the gauge
				string deviceTxt = $"{gpuName} {luidHex}";

				// Bindings and gauge creation
				var percentBinding = new Binding
				{
					Source = gpuEntry,
					Path = new PropertyPath("Value.LastValue"),
					Mode = BindingMode.OneWay,
					UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
				};

				// Only Percent is bound. Device is assigned a fixed string below.
				var gage = new MonitorGaugeControl
				{
					GageName = "Graphics"
				};

				gage.SetResourceReference(MonitorGaugeControl.Label_BrushProperty, "TextOnSecondary");
				gage.SetResourceReference(MonitorGaugeControl.FG_BrushProperty, "Cyan300");
				gage.SetResourceReference(MonitorGaugeControl.BG_BrushProperty, "Cyan300_GageBackground");
				gage.SetBinding(MonitorGaugeControl.PercentProperty, percentBinding);
				gage.Device = deviceTxt ?? "Unknown GPU";

				GaugesPanel.Children.Add(gage);
			}
	}

		/// <summary>
		/// Adds a single network gauge. Its percent comes from NetAvg and its label from
		/// NETInfo.Name, which falls back to "Unknown Device" when the name is null.
		/// </summary>
		private void AddNetworkGages()
		{
			var perfMonitor = PerfMonitor.Default;

			var bindingNicPercent = new Binding()
			{
				Source = perfMonitor,
				Path = new("NetAvg.LastValue"),
				Mode = BindingMode.OneWay,
				UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
			};

			var bindingNicDevice = new Binding()
			{
				Source = perfMonitor,
				Path = new("NETInfo.Name"),
				Mode = BindingMode.OneWay,
				UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
				TargetNullValue = "Unknown Device"
			};

			var nicGage = new MonitorGaugeControl();
			nicGage.GageName = "Network";
			nicGage.SetResourceReference(MonitorGaugeControl.Label_BrushProperty, "TextOnSecondary");
			nicGage.SetResourceReference(MonitorGaugeControl.FG_BrushProperty, "Indigo500");
			nicGage.SetResourceReference(MonitorGaugeControl.BG_BrushProperty, "Indigo500_GageBackground");
			nicGage.SetBinding(MonitorGaugeControl.PercentProperty, bindingNicPercent);
			nicGage.SetBinding(MonitorGaugeControl.DeviceProperty, bindingNicDevice);
			GaugesPanel.Children.Add(nicGage);
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
		}

		private void UserControlGenericName_IsVisibleChanged(object sender,
			DependencyPropertyChangedEventArgs e)
		{
			// This handler runs on both show and hide; only the new visible state does the work.
			if ((bool)e.NewValue)
			{
				// The work is queued on the dispatcher at Render priority rather than run inside
				// the change notification, so it happens after this handler returns.
				this.Dispatcher.BeginInvoke(
					new Action(() =>
					{
						// Passing this limits the text scaling to the TextBlocks of this control.
						Common.TextScaleFactor.ScaleTransformTextBlocks(this);
						// Keyboard focus goes to the chart every time the control is shown, not
						// only the first time.
						Keyboard.Focus(UtilizationChartCntrl);
					}),
					System.Windows.Threading.DispatcherPriority.Render);
			}
		}
		#endregion Methods
	}
}
