/*
 * Draws a history chart of system measurements for a period the user picks in a combo box. Picking
 * a period sets the X axis label, works out local start and end bounds, and awaits a background
 * fetch. The fetch reads measurement rows from a new database context, buckets them by local
 * calendar day or by hour of day, and writes one list of numbers into each of the five line series
 * by position. The series objects and axes are built once in the constructor and shared with the
 * XAML bindings, so later fetches only replace each series' Values. Daily data is smoothed with a
 * trailing moving average; hourly data is plotted as averaged.
 */
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.VisualElements;
using SkiaSharp;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Tuner.Controls
{
    /// <summary>
    /// Logique d'interaction pour StatsHistoryControl.xaml
    /// </summary>
    public partial class StatsHistoryControl : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills propName with the calling member's name when no argument is
        /// given; Xlabel passes its name explicitly instead.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string propName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        /// <summary>
        /// These three properties raise no change notification, so the fetch methods change the
        /// Values of the existing series objects rather than assigning new arrays here.
        /// </summary>
        public IEnumerable<ISeries> StatsHistorySeries { get; set; }
        public Axis[] StatsHistorySeriesXAxis { get; set; }
        public Axis[] StatsHistorySeriesYAxis { get; set; }

        /// <summary>
        /// The five series the fetch methods fill by position, and the axes, exist before the XAML
        /// binds to them.
        /// </summary>
        public StatsHistoryControl()
        {
            // The order matters: the fetch methods write by index, 0 CPU temperature, 1 CPU usage,
            // 2 GPU temperature, 3 GPU usage, 4 memory.
            StatsHistorySeries = new ISeries[]
            {
                new LineSeries<double> { Name = "CPU Temperature", Values = new List<double>() },
                new LineSeries<double> { Name = "CPU Usage", Values = new List<double>() },
                new LineSeries<double> { Name = "GPU Temperature", Values = new List<double>() },
                new LineSeries<double> { Name = "GPU Usage", Values = new List<double>() },
                new LineSeries<double> { Name = "Memory", Values = new List<double>() }
            };
            StatsHistorySeriesXAxis = new[] { new Axis() };
            // A fixed minimum of zero keeps the Y axis anchored at the value used to fill days or
            // hours with no data.
            StatsHistorySeriesYAxis = new[] { new Axis { MinLimit = 0 } };
            InitializeComponent();
        }

        // Property binding pour changer l'axe X en fonction de la période d'affichage
        private string xLabel;
        /// <summary>
        /// Bound from the XAML; each set raises PropertyChanged so the axis title follows the
        /// chosen period, and it changes before the awaited fetch finishes.
        /// </summary>
        public string Xlabel
        {
            get
            {
                return xLabel;
            }
            set
            {
                xLabel = value;
                OnPropertyChanged("Xlabel");
            }
        }

        /// <summary>
        /// async void because it is an event handler; the awaited fetch runs off the UI thread
        /// while the handler returns to the dispatcher.
        /// </summary>
        private async void comboBox_SelectionChanged(object sender, SelectionChangedEventArgs selectionChangedEventArg)
        {
            // Only the first added item is read, and its ToString text is matched by substring.
            // Each period is tested in its own if, so one selection could start more than one
            // fetch in turn if its text contained several labels.
            if (selectionChangedEventArg.AddedItems[0].ToString().Contains("Today"))
            {
                Xlabel = "Hours";
                var StartDateSelected = DateTime.Today;
                // The range ends at the current moment, so later hours of today have no rows and
                // show as zero.
                var EndDateSelected = DateTime.Now;

                await FetchDataHourly(StartDateSelected, EndDateSelected);
            }

            if (selectionChangedEventArg.AddedItems[0].ToString().Contains("Yesterday"))
            {
                Xlabel = "Hours";
                var StartDateSelected = DateTime.Today.AddDays(-1);
                var EndDateSelected = StartDateSelected.AddDays(1).AddTicks(-1); // Fin de la journée d'hier (jusqu'à 00:00:00)

                await FetchDataHourly(StartDateSelected, EndDateSelected);
            }

            if (selectionChangedEventArg.AddedItems[0].ToString().Contains("Past 7 Days"))
            {
                Xlabel = "Days";
                // The end is the last tick of today, and the start keeps that time of day. With
                // today as T, the daily loop visits T-7 through T, eight buckets, and totalDays
                // comes out as 7 + 1 = 8, giving a window of 1, so no smoothing.
                var today = DateTime.Today.AddDays(1).AddTicks(-1);
                var past7Days = today.AddDays(-7);
                
                var StartDateSelected = past7Days;
                var EndDateSelected = today;

                await FetchDataDaily(StartDateSelected, EndDateSelected);
            }
            if (selectionChangedEventArg.AddedItems[0].ToString().Contains("Past 30 Days"))
            {
                Xlabel = "Days";
                var today = DateTime.Today.AddDays(1).AddTicks(-1);
                // Thirty days back from the last tick of today gives 31 daily buckets, and a
                // smoothing window of 31 / 10 = 3.
                var past30Days = today.AddDays(-30);


                var StartDateSelected = past30Days;
                var EndDateSelected = today;

                await FetchDataDaily(StartDateSelected, EndDateSelected);

            }
            if (selectionChangedEventArg.AddedItems[0].ToString().Contains("Past 3 Months"))
            {
                Xlabel = "Days";
                // AddTicks(-1) pour ne pas sélectionner les data de jeudi 0:00 -> jeudi 0:00 si selectedDate == jeudi 0:00 (en ajoutant 1 Day on arrive au vendredi)
                var today = DateTime.Today.AddDays(1).AddTicks(-1);
                // AddMonths keeps the time of day and clamps to the last valid day when the target
                // month is shorter, for example the 31st of a month going back to a 30-day month
                // lands on the 30th.
                var past3Months = today.AddMonths(-3);
                
                var StartDateSelected = past3Months;
                var EndDateSelected = today;

                await FetchDataDaily(StartDateSelected, EndDateSelected);
            }
            if (selectionChangedEventArg.AddedItems[0].ToString().Contains("Past 6 Months"))
            {
                Xlabel = "Days";
                var today = DateTime.Today.AddDays(1).AddTicks(-1);
                var past6Months = today.AddMonths(-6);

                var StartDateSelected = past6Months;
                var EndDateSelected = today;

                await FetchDataDaily(StartDateSelected, EndDateSelected);
            }
            if (selectionChangedEventArg.AddedItems[0].ToString().Contains("Past 12 Months"))
            {
                Xlabel = "Days";
                var today = DateTime.Today.AddDays(1).AddTicks(-1);
                // Twelve months back gives 366 or 367 daily buckets depending on leap years, and a
                // smoothing window of 36.
                var past12Months = today.AddMonths(-12);

                var StartDateSelected = past12Months;
                var EndDateSelected = today;

                await FetchDataDaily(StartDateSelected, EndDateSelected);                
            }
        }

        /// <summary>
        /// Both bounds are local times carrying the same time of day, so each calendar day in
        /// between yields one point per series. Runs on a thread pool task and, once done, replaces
        /// the Values of all five series.
        /// </summary>
        private async Task FetchDataDaily(DateTime StartDateSelected, DateTime EndDateSelected)
        {
            await Task.Run(() =>
            {
                var measure = new List<Measurement>();
                var cpuTempMeasure = new List<Measurement>();
                var cpuUsageMeasure = new List<Measurement>();
                var ramUsageMeasure = new List<Measurement>();
                var gpuTempMeasure = new List<Measurement>();
                var gpuUsageMeasure = new List<Measurement>();
                // A fresh context per call; it is disposed as soon as the rows are split into the
                // per-type lists.
                using (var dbc = new LPTDBContext(false, false))
                {
                    // ToList runs the query here, with both bounds inclusive and only IsSystem
                    // rows. Grouping by date below happens in memory, after the context is
                    // disposed.
                    // Measurements are stored in UTC, so the local bounds are converted first.
                    DateTime startUtc = DateRange.EnsureUtc(StartDateSelected), endUtc = DateRange.EnsureUtc(EndDateSelected);
                    measure = dbc.Measurement.Where(e => e.CreatedAt >= startUtc && e.CreatedAt <= endUtc && e.IsSystem == 1).ToList();
                    // Each measurement lands in at most one list, by the type ids the monitor writes
                    // (1 CPU, 2 RAM, 5 GPU usage); no temperature is written, so those lists stay
                    // empty.
                    foreach (Measurement measurement in measure)
                    {
                        // These tests are independent ifs, so a row whose type id matches none of
                        // them is dropped.
                        if (measurement.TypeId == 1)
                        {
                            cpuUsageMeasure.Add(measurement);
                        }
                        if (measurement.TypeId == 2)
                        {
                            ramUsageMeasure.Add(measurement);
                        }
                        // Only the total's rows: the others are one adapter each.
                        if (measurement.TypeId == 5 && measurement.GpuName == "TotalGpuUsage")
                        {
                            gpuUsageMeasure.Add(measurement);
                        }
                    }
                }

                // Calculer la moyenne pour chaque jour
                var cpuTempMeasureToDays = cpuTempMeasure.GroupBy(e => e.CreatedAt.ToLocalTime().Date)
                                                   .ToDictionary(g => g.Key, g => g.Average(m => m.Value));
                // Each dictionary maps a local calendar date to the mean Value of that day's rows;
                // a day with no rows has no key.
                var cpuUsageMeasureToDays = cpuUsageMeasure.GroupBy(e => e.CreatedAt.ToLocalTime().Date)
                                                   .ToDictionary(g => g.Key, g => g.Average(m => m.Value));
                var gpuUsageMeasureToDays = gpuUsageMeasure.GroupBy(e => e.CreatedAt.ToLocalTime().Date)
                                                   .ToDictionary(g => g.Key, g => g.Average(m => m.Value));
                var ramUsageMeasureToDays = ramUsageMeasure.GroupBy(e => e.CreatedAt.ToLocalTime().Date)
                                                   .ToDictionary(g => g.Key, g => g.Average(m => m.Value));
                var gpuTempMeasureToDays = gpuTempMeasure.GroupBy(e => e.CreatedAt.ToLocalTime().Date)
                                                   .ToDictionary(g => g.Key, g => g.Average(m => m.Value));


                // Remplir les valeurs manquantes avec 0
                var cpuTempMeasureToDaysData = new List<double>();
                var cpuUsageMeasureToDaysData = new List<double>();
                var gpuUsageMeasureToDaysData = new List<double>();
                var ramUsageMeasureToDaysData = new List<double>();
                var gpuTempMeasureToDaysData = new List<double>();


                // StartDateSelected carries a time of day, so date.Date is used for every lookup;
                // each missing day adds a 0, keeping all five lists the same length as the number
                // of days walked.
                for (var date = StartDateSelected; date <= EndDateSelected; date = date.AddDays(1))
                {
                    if (cpuTempMeasureToDays.ContainsKey(date.Date))
                    {                        
                        cpuTempMeasureToDaysData.Add(cpuTempMeasureToDays[date.Date]);
                    }
                    else
                    {
                        cpuTempMeasureToDaysData.Add(0);
                    }

                    if (cpuUsageMeasureToDays.ContainsKey(date.Date))
                    {                        
                        cpuUsageMeasureToDaysData.Add(cpuUsageMeasureToDays[date.Date]);
                    }
                    else
                    {
                        cpuUsageMeasureToDaysData.Add(0);
                    }

                    if (gpuUsageMeasureToDays.ContainsKey(date.Date))
                    {                        
                        gpuUsageMeasureToDaysData.Add(gpuUsageMeasureToDays[date.Date]);
                    }
                    else
                    {
                        gpuUsageMeasureToDaysData.Add(0);
                    }

                    if (ramUsageMeasureToDays.ContainsKey(date.Date))
                    {                        
                        ramUsageMeasureToDaysData.Add(ramUsageMeasureToDays[date.Date]);
                    }
                    else
                    {
                        ramUsageMeasureToDaysData.Add(0);
                    }

                    if (gpuTempMeasureToDays.ContainsKey(date.Date))
                    {                        
                        gpuTempMeasureToDaysData.Add(gpuTempMeasureToDays[date.Date]);
                    }
                    else
                    {
                        gpuTempMeasureToDaysData.Add(0);
                    }
                }

                // ajout de la fonction de calcul de la moyenne glissante afin de lisser la courbe dans le temp
                int totalDays = (EndDateSelected - StartDateSelected).Days + 1;
                // Integer division gives a window of one tenth of the range, with a floor of 1.
                // For example, 92 days gives 9, and 8 days gives 0, raised to 1.
                int windowSize = Math.Max(1, totalDays / 10);

                // The series are filled by index, so index 2 takes GPU temperature and 3 takes GPU
                // usage, matching the order built in the constructor.
                StatsHistorySeries.ElementAt(0).Values = ApplyMovingAverage(cpuTempMeasureToDaysData, windowSize);
                StatsHistorySeries.ElementAt(1).Values = ApplyMovingAverage(cpuUsageMeasureToDaysData, windowSize);
                StatsHistorySeries.ElementAt(2).Values = ApplyMovingAverage(gpuTempMeasureToDaysData, windowSize);
                StatsHistorySeries.ElementAt(3).Values = ApplyMovingAverage(gpuUsageMeasureToDaysData, windowSize);
                StatsHistorySeries.ElementAt(4).Values = ApplyMovingAverage(ramUsageMeasureToDaysData, windowSize);
            });
        }

        /// <summary>
        /// Trailing mean over up to windowSize previous values, the current one included. Until the
        /// window fills, the mean covers all values seen so far. Example with [4, 8, 6] and
        /// windowSize 2: 4/1 = 4, 12/2 = 6, then 4 is dropped and 14/2 = 7. An empty list returns
        /// an empty list, and the result always has the same length as data.
        /// </summary>
        public static List<double> ApplyMovingAverage(List<double> data, int windowSize)
        {
            List<double> result = new List<double>();
            double windowSum = 0;
            Queue<double> window = new Queue<double>();

            for (int i = 0; i < data.Count; i++)
            {
                windowSum += data[i];
                window.Enqueue(data[i]);

                // At most one value leaves per step, because exactly one entered, so the queue
                // never holds more than windowSize values once it is full.
                if (window.Count > windowSize)
                {
                    windowSum -= window.Dequeue();
                }

                // Cela entraînera une moyenne du total dès le 2e éléments jusqu'à de nouveau atteindre le windowSize actuel et atteindre une moyenne glissante
                result.Add(windowSum / window.Count);
            }

            return result;
        }

        /// <summary>
        /// Groups by hour of day only, so rows from different dates that share an hour are averaged
        /// together. The periods that call this, today and yesterday, each span a single local day.
        /// </summary>
        private async Task FetchDataHourly(DateTime StartDateSelected, DateTime EndDateSelected)
        {
            await Task.Run(() =>
            {
                var measure = new List<Measurement>();
                var cpuTempMeasure = new List<Measurement>();
                var cpuUsageMeasure = new List<Measurement>();
                var ramUsageMeasure = new List<Measurement>();
                var gpuTempMeasure = new List<Measurement>();
                var gpuUsageMeasure = new List<Measurement>();

                using (var dbc = new LPTDBContext(false, false))
                {
                    // Measurements are stored in UTC, so the local bounds are converted first.
                    DateTime startUtc = DateRange.EnsureUtc(StartDateSelected), endUtc = DateRange.EnsureUtc(EndDateSelected);
                    // The split into per-type lists follows the same type ids and GPU total filter
                    // as the daily fetch.
                    measure = dbc.Measurement.Where(e => e.CreatedAt >= startUtc && e.CreatedAt <= endUtc && e.IsSystem == 1).ToList();
                    foreach (Measurement measurement in measure)
                    {
                        if (measurement.TypeId == 1)
                        {
                            cpuUsageMeasure.Add(measurement);
                        }
                        if (measurement.TypeId == 2)
                        {
                            ramUsageMeasure.Add(measurement);
                        }
                        // Only the total's rows: the others are one adapter each.
                        if (measurement.TypeId == 5 && measurement.GpuName == "TotalGpuUsage")
                        {
                            gpuUsageMeasure.Add(measurement);
                        }
                    }
                }

                // Keys are local hours 0 to 23, each mapped to the mean Value of its rows.
                var cpuTempMeasureToHours = cpuTempMeasure.GroupBy(e => e.CreatedAt.ToLocalTime().Hour)
                                                   .ToDictionary(g => g.Key, g => g.Average(m => m.Value));
                var cpuUsageMeasureToHours = cpuUsageMeasure.GroupBy(e => e.CreatedAt.ToLocalTime().Hour)
                                                   .ToDictionary(g => g.Key, g => g.Average(m => m.Value));
                var gpuUsageMeasureToHours = gpuUsageMeasure.GroupBy(e => e.CreatedAt.ToLocalTime().Hour)
                                                   .ToDictionary(g => g.Key, g => g.Average(m => m.Value));
                var ramUsageMeasureToHours = ramUsageMeasure.GroupBy(e => e.CreatedAt.ToLocalTime().Hour)
                                                   .ToDictionary(g => g.Key, g => g.Average(m => m.Value));
                var gpuTempMeasureToHours = gpuTempMeasure.GroupBy(e => e.CreatedAt.ToLocalTime().Hour)
                                                   .ToDictionary(g => g.Key, g => g.Average(m => m.Value));

                // Every list starts with one 0 before the 24 hourly slots, giving 25 values, so
                // hour k sits at index k + 1 on the chart.
                var cpuTempMeasureToHoursData = new List<double>() { 0 };
                var cpuUsageMeasureToHoursData = new List<double>() { 0 };
                var gpuUsageMeasureToHoursData = new List<double>() { 0 };
                var ramUsageMeasureToHoursData = new List<double>() { 0 };
                var gpuTempMeasureToHoursData = new List<double>() { 0 };

                // Hours with no rows add 0, so each list always ends with exactly 25 entries.
                for (int i = 0; i < 24; i++)
                {
                    if (cpuTempMeasureToHours.ContainsKey(i))
                    {
                        cpuTempMeasureToHoursData.Add(cpuTempMeasureToHours[i]);
                    }
                    else
                    {
                        cpuTempMeasureToHoursData.Add(0);
                    }

                    if (cpuUsageMeasureToHours.ContainsKey(i))
                    {
                        cpuUsageMeasureToHoursData.Add(cpuUsageMeasureToHours[i]);
                    }
                    else
                    {
                        cpuUsageMeasureToHoursData.Add(0);
                    }

                    if (gpuUsageMeasureToHours.ContainsKey(i))
                    {
                        gpuUsageMeasureToHoursData.Add(gpuUsageMeasureToHours[i]);
                    }
                    else
                    {
                        gpuUsageMeasureToHoursData.Add(0);
                    }

                    if (ramUsageMeasureToHours.ContainsKey(i))
                    {
                        ramUsageMeasureToHoursData.Add(ramUsageMeasureToHours[i]);
                    }
                    else
                    {
                        ramUsageMeasureToHoursData.Add(0);
                    }

                    if (gpuTempMeasureToHours.ContainsKey(i))
                    {
                        gpuTempMeasureToHoursData.Add(gpuTempMeasureToHours[i]);
                    }
                    else
                    {
                        gpuTempMeasureToHoursData.Add(0);
                    }
                }

                // Hourly values are assigned without smoothing, in the same index order as the
                // daily fetch.
                StatsHistorySeries.ElementAt(0).Values = cpuTempMeasureToHoursData;
                StatsHistorySeries.ElementAt(1).Values = cpuUsageMeasureToHoursData;
                StatsHistorySeries.ElementAt(2).Values = gpuTempMeasureToHoursData;
                StatsHistorySeries.ElementAt(3).Values = gpuUsageMeasureToHoursData;
                StatsHistorySeries.ElementAt(4).Values = ramUsageMeasureToHoursData;
            });
        }

        /// <summary>
        /// Splits rows by type id into plain value lists and reduces each list to
        /// normalizationNumber bucket averages with NormalizeToPoints. Type ids 2, 3, 4, 5 and 6
        /// feed the five lists, and each list goes to the series index shown in the assignments
        /// below.
        /// </summary>
        private async Task FetchData(DateTime StartDateSelected, DateTime EndDateSelected, int normalizationNumber)
        {
            await Task.Run(() =>
            {
                var measure = new List<Measurement>();
                var gpuTempMeasure = new List<double>();
                var cpuTempMeasure = new List<double>();
                var gpuUsageMeasure = new List<double>();
                var gpuHotspotMeasure = new List<double>();
                var gpuMemoryJunctionMeasure = new List<double>();

                using (var dbc = new LPTDBContext(false, false))
                {
                    // The bounds are passed to the query as given, with both ends inclusive and
                    // only IsSystem rows.
                    measure = dbc.Measurement.Where(e => e.CreatedAt >= StartDateSelected && e.CreatedAt <= EndDateSelected && e.IsSystem == 1).ToList();
                    foreach (Measurement measurement in measure)
                    {
                        if (measurement.TypeId == 2)
                        {
                            cpuTempMeasure.Add(measurement.Value);
                        }
                        if (measurement.TypeId == 3)
                        {
                            gpuUsageMeasure.Add(measurement.Value);
                        }
                        if (measurement.TypeId == 4)
                        {
                            gpuHotspotMeasure.Add(measurement.Value);
                        }
                        if (measurement.TypeId == 5)
                        {
                            gpuMemoryJunctionMeasure.Add(measurement.Value);
                        }
                        if (measurement.TypeId == 6)
                        {
                            gpuTempMeasure.Add(measurement.Value);
                        }
                    }
                }

                // Each series receives normalizationNumber + 1 values, because NormalizeToPoints
                // puts a 0 in front.
                StatsHistorySeries.ElementAt(0).Values = NormalizeToPoints(cpuTempMeasure, normalizationNumber);
                StatsHistorySeries.ElementAt(1).Values = NormalizeToPoints(gpuUsageMeasure, normalizationNumber);
                StatsHistorySeries.ElementAt(2).Values = NormalizeToPoints(gpuTempMeasure, normalizationNumber);
                StatsHistorySeries.ElementAt(3).Values = NormalizeToPoints(gpuHotspotMeasure, normalizationNumber);
                StatsHistorySeries.ElementAt(4).Values = NormalizeToPoints(gpuMemoryJunctionMeasure, normalizationNumber);
            });
        }

        /// <summary>
        /// Cuts data into points consecutive chunks of ceil(Count / points) values and averages
        /// each chunk. Example: 10 values and 4 points give a chunk size of 3, with chunks [0..3),
        /// [3..6), [6..9) and [9..10); the last chunk averages a single value.
        /// </summary>
        private static List<double> NormalizeToPoints(List<double> data, int points)
        {
            int chunkSize = (int)Math.Ceiling((double)data.Count / points);
            // The leading 0 makes the result points + 1 long, the same shape as the hourly lists.
            var normalizedData = new List<double>() { 0 };

            for (int i = 0; i < points; i++)
            {
                int start = i * chunkSize;
                // Near the end start can pass data.Count, which leaves the chunk empty; the same
                // happens for every chunk when data is empty and chunkSize is 0.
                int end = Math.Min(start + chunkSize, data.Count);
                double sum = 0;
                int count = 0;

                for (int j = start; j < end; j++)
                {
                    sum += data[j];
                    count++;
                }

                // An empty chunk divides 0 by 0, which gives NaN in double arithmetic rather than
                // an exception. That NaN is turned into 0, so missing data plots as zero.
                double value = sum / count;
                if (double.IsNaN(value)) {
                    value = 0;
                }

                normalizedData.Add(value);
            }

            return normalizedData;
        }
    }
}
