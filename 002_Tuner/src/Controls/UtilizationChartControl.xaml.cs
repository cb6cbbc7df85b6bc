/*
 * Shows five utilization readings as solid gauge rings and keeps them current from the shared
 * performance monitor. The constructor makes the control its own data context, creates one
 * observable value per metric at zero, builds the gauge series around those values, announces
 * Series, and only then subscribes to the five running averages. Each handler rounds its average's
 * latest value to one decimal and writes it into the matching observable value, which the gauge
 * series was built from.
 */
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Drawing;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing;
using LiveChartsCore.SkiaSharpView.Extensions;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Tuner.Common;

namespace Tuner.Controls
{
    /// <summary>
    /// Interaction logic for UtilizationChartControl.xaml
    /// </summary>
    public partial class UtilizationChartControl : UserControl, INotifyPropertyChanged
    {
        #region Implements INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The caller's member name fills propName when no argument is given; the constructor
        /// passes nameof(Series) explicitly because it is not running inside that property.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string propName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        #endregion Implements INotifyPropertyChanged

        #region Public Members

        /// <summary>
        /// Values 1 to 5 feed the CPU, Memory, GPU, Storage and Network gauges. The series are
        /// built from the instances assigned in the constructor, so assigning a new instance later
        /// would not reach the chart.
        /// </summary>
        public ObservableValue ObservableValue1 { get; set; }

        public ObservableValue ObservableValue2 { get; set; }

        public ObservableValue ObservableValue3 { get; set; }

        public ObservableValue ObservableValue4 { get; set; }

        public ObservableValue ObservableValue5 { get; set; }
        #endregion Public Members

        public UtilizationChartControl()
        {
            InitializeComponent();

            DataContext = this;

            // Every gauge starts at zero, so the rings stay empty until each average first
            // reports.
            ObservableValue1 = new ObservableValue() { Value = 0 };
            ObservableValue2 = new ObservableValue() { Value = 0 };
            ObservableValue3 = new ObservableValue() { Value = 0 };
            ObservableValue4 = new ObservableValue() { Value = 0 };
            ObservableValue5 = new ObservableValue() { Value = 0 };

            // Items are listed Network first and CPU last, the reverse of the value numbering. All
            // five share a 15 column width cap and a corner radius of 20, and differ only in name,
            // value and fill.
            Series = GaugeGenerator.BuildSolidGauge(
              new GaugeItem(
                ObservableValue5,
                series =>
                {
                    series.Name = "Network";
                    series.MaxRadialColumnWidth = 15;
                    series.CornerRadius = 20;
                    // Returning an empty string means no numeric label is drawn on the ring.
                    series.DataLabelsFormatter =
                        point => String.Empty;
                    // The brush colour is turned into text and parsed again as an SKColor, so this
                    // relies on GetBrushColor yielding a string SKColor.Parse accepts, such as a
                    // hex colour.
                    series.Fill = new SolidColorPaint(SKColor.Parse(GraphicsLiveChartUtil.GetBrushColor("Indigo500").ToString()));
                }),
                  new GaugeItem(
                ObservableValue4,
                series =>
                {
                    series.Name = "Storage";
                    series.MaxRadialColumnWidth = 15;
                    series.CornerRadius = 20;
                    series.DataLabelsFormatter =
                        point => String.Empty;
                    series.Fill = new SolidColorPaint(SKColor.Parse(GraphicsLiveChartUtil.GetBrushColor("Orange400").ToString()));
                }),
             new GaugeItem(
                ObservableValue3,
                series =>
                {
                    series.Name = "GPU";
                    series.MaxRadialColumnWidth = 15;
                    series.CornerRadius = 20;
                    series.DataLabelsFormatter =
                        point => String.Empty;
                    series.Fill = new SolidColorPaint(SKColor.Parse(GraphicsLiveChartUtil.GetBrushColor("Cyan300").ToString()));
                }),
                  
                  new GaugeItem(
                ObservableValue2,
                series =>
                {
                    series.Name = "Memory";
                    series.MaxRadialColumnWidth = 15;
                    series.CornerRadius = 20;
                    series.DataLabelsFormatter =
                       point => String.Empty;
                    series.Fill = new SolidColorPaint(SKColor.Parse(GraphicsLiveChartUtil.GetBrushColor("Lime300").ToString()));
                }),
                  new GaugeItem(
                ObservableValue1,
                series =>
                {
                    series.Name = "CPU";
                    series.MaxRadialColumnWidth = 15;
                    series.CornerRadius = 20;
                    series.DataLabelsFormatter =
                        point => String.Empty;
                    series.Fill = new SolidColorPaint(SKColor.Parse(GraphicsLiveChartUtil.GetBrushColor("Pink400").ToString()));
                }));
            // The chart read Series when DataContext was set above, before it was built.
            OnPropertyChanged(nameof(Series));

            // Subscribing comes last so every handler finds its observable value already created.
            // A change to any property of an average, whatever its name, triggers an update.
            PerfMonitor.Default.CPUAvg.PropertyChanged += CPUAvg_PropertyChanged;
            PerfMonitor.Default.MemAvg.PropertyChanged += MemAvg_PropertyChanged;
            PerfMonitor.Default.GPUAvg.PropertyChanged += GPUAvg_PropertyChanged;
            PerfMonitor.Default.StorAvg.PropertyChanged += StorAvg_PropertyChanged;
            PerfMonitor.Default.NetAvg.PropertyChanged += NetAvg_PropertyChanged;
        }

        private void NetAvg_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender is the running average that raised the event; its LastValue, not a
            // computed average, is what the gauge shows.
            RunningAverage average = sender as RunningAverage;
            // Rounding to one decimal turns a reading of 37.46 into 37.5.
            ObservableValue5.Value = Math.Round(average.LastValue, 1);
        }

        private void StorAvg_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RunningAverage average = sender as RunningAverage;
            ObservableValue4.Value = Math.Round(average.LastValue, 1);
        }

        private void GPUAvg_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RunningAverage average = sender as RunningAverage;
            ObservableValue3.Value = Math.Round(average.LastValue, 1);
        }

        private void MemAvg_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RunningAverage average = sender as RunningAverage;
            ObservableValue2.Value = Math.Round(average.LastValue, 1);
        }

        private void CPUAvg_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RunningAverage average = sender as RunningAverage;
            ObservableValue1.Value = Math.Round(average.LastValue, 1);
        }

        /// <summary>
        /// Assigned once in the constructor; this plain setter raises no change notice, which is
        /// why the constructor raises one by hand.
        /// </summary>
        public IEnumerable<ISeries> Series { get; set; }
    }
}
