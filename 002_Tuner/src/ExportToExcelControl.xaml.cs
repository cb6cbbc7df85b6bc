using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using OfficeOpenXml;
using OfficeOpenXml.Drawing;
using OfficeOpenXml.Drawing.Chart;
using OfficeOpenXml.Style;
using OfficeOpenXml.Table.PivotTable;
using Tuner.Models;

namespace Tuner
{
    public partial class ExportToExcelControl : UserControl
    {
        private readonly DateRange _dateRange;
        /// <summary>
        /// Fixed to "CPU". It decides the type id used by both pie queries and the "Total…" header
        /// text on the pie data sheets.
        /// </summary>
        private readonly string _selectedResource = "CPU";
        private List<string> _appNames;
        private int _lastAggregatedRow = 0;

        public ExportToExcelControl(DateRange dateRange)
        {
            InitializeComponent();
            // The date range is required, because every query reads its start and end.
            _dateRange = dateRange ?? throw new ArgumentNullException(nameof(dateRange));
        }

        private void TogglePanelButton_Click(object sender, RoutedEventArgs e)
        {
            // Only shows or hides the panel. The export itself is not started from here.
            ExportPanel.Visibility = (ExportPanel.Visibility == Visibility.Visible)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>
        /// Populates the SystemData worksheet with the 'remaining timestamps' approach:
        ///  - For each resource => fetch measurement
        ///  - Convert CreatedAt from UTC to local, round to the minute, store in dictionary
        ///  - Sort all final timestamps ascending
        ///  - For each, merge all resource columns
        /// Produces 1 row per unique local timestamp, no duplicates, no data loss.
        /// </summary>
        public async Task<bool> PopulateSystemData(ExcelWorksheet systemDataSheet)
        {
            // 1) We'll produce columns for each resource: cpu, ram, disk, net, gpu
            string[] resources = new string[] { "CPU", "RAM", "Disk", "Network", "GPU" };

            // systemDict: final local timestamp (string) -> dict: resource -> usage
            // e.g. "2025-01-08 09:12" -> { "CPU" => 77.89, "RAM" => 54.2, ... }
            var systemDict = new Dictionary<string, Dictionary<string, double>>(StringComparer.OrdinalIgnoreCase);

            // 2) For each resource, fetch data
            foreach (var r in resources)
            {
                int typeId = MapResourceToTypeId(r);

                using (var db = new LPTDBContext(false, false))
                {
                    // the date range is passed in UTC
                    var list = await LPTDBContext.FetchAndCleanAsync(
                        typeId: typeId,
                        isSystem: true,
                        maxSamples: int.Parse(Properties.Settings.Default.DownSampleCount),
                        startDate: DateRange.EnsureUtc(_dateRange.StartDate),
                        endDate: DateRange.EnsureUtc(_dateRange.EndDate)
                    );

                    // convert each measurement to local minute
                    foreach (var m in list)
                    {
                        // For CreatedAt with Kind Unspecified, ToLocalTime treats the value as
                        // UTC. Stored times therefore have to be UTC for the local minute to be
                        // correct.
                        DateTime local = m.CreatedAt.ToLocalTime();
                        // round to minute
                        local = new DateTime(local.Year, local.Month, local.Day, local.Hour, local.Minute, 0);

                        // The string key must use exactly the format that the row-writing loop
                        // rebuilds with dt.ToString below. Otherwise the lookup by key fails.
                        string key = local.ToString("yyyy-MM-dd HH:mm");

                        if (!systemDict.ContainsKey(key))
                            systemDict[key] = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

                        // For system data, the last reading in a minute wins; readings are not
                        // added up. PopulateAppsData adds them up instead.
                        systemDict[key][r] = m.Value; // override if duplicates for the same minute
                    }
                }
            }

            // if no data
            if (systemDict.Count == 0)
                return false;

            // 3) gather & sort all final timestamps
            var sortedKeys = systemDict.Keys
                .Select(str => DateTime.Parse(str))
                .OrderBy(dt => dt)
                .ToList();

            // 4) write headers
            systemDataSheet.Cells["C1"].Style.Numberformat.Format = "@";
            systemDataSheet.Cells["C1"].Value = "System Resource Utilization";
            systemDataSheet.Cells["C1"].Style.Font.Size = 14;
            systemDataSheet.Cells["C1"].Style.Font.Bold = true;
            systemDataSheet.Cells["C1"].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            systemDataSheet.Cells["C1"].Style.VerticalAlignment = ExcelVerticalAlignment.Center;

            // B3..F3 => resource columns
            for (int i = 0; i < resources.Length; i++)
            {
                // Headers go in row 3 over columns B..F, leaving rows 1 to 3 of column A empty.
                // The pivot transform relies on that to skip them.
                systemDataSheet.Cells[3, 2 + i].Value = resources[i] + " (%)";
            }

            // 5) Fill rows
            int rowIndex = 4;
            foreach (var dt in sortedKeys)
            {
                // write the timestamp
                systemDataSheet.Cells[rowIndex, 1].Value = dt.ToOADate();
                systemDataSheet.Cells[rowIndex, 1].Style.Numberformat.Format = "yyyy-MM-dd HH:mm";

                // get the dictionary for that time
                var dictForTime = systemDict[dt.ToString("yyyy-MM-dd HH:mm")];

                // for each resource => write usage or 0
                for (int col = 0; col < resources.Length; col++)
                {
                    if (dictForTime.TryGetValue(resources[col], out double val))
                    {
                        systemDataSheet.Cells[rowIndex, 2 + col].Value = val;
                    }
                    else
                    {
                        // A minute with readings for some resources but not others gets 0 for the
                        // missing ones, so each row always has all five columns filled.
                        systemDataSheet.Cells[rowIndex, 2 + col].Value = 0d;  // no measurement for that resource => 0
                    }
                }
                rowIndex++;
            }

            return true;
        }

        /// <summary>
        /// Builds 4 charts:
        /// Time-Series, Histogram, Spike, and Pie
        /// stacked vertically on the dashboard
        /// </summary>
        public void BuildSystemDashboardCharts(
            ExcelWorksheet dashboard,
            ExcelWorksheet systemDataSheet,
            ExcelPackage package)
        {
            // 1) Title row
            dashboard.Cells["F2"].Style.Numberformat.Format = "@";
            dashboard.Cells["F2"].Value = "System Utilization Graphs";
            dashboard.Cells["F2"].Style.Font.Size = 14;
            dashboard.Cells["F2"].Style.Font.Bold = true;
            dashboard.Cells["F2"].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            dashboard.Cells["F2"].Style.VerticalAlignment = ExcelVerticalAlignment.Center;

            // We'll place row ~3 as the top row of charts, each 16 rows apart
            int chartRow = 3;

            // Last row in SystemData
            int lastRow = systemDataSheet.Dimension.End.Row - 2;

            // Remove old charts if they exist (avoid duplicates)
            RemoveIfExists(dashboard, "TimeSeries_System");
            RemoveIfExists(dashboard, "HistogramChart_System");
            RemoveIfExists(dashboard, "SpikeChart_System");
            RemoveIfExists(dashboard, "Pie_System");

            var chartTimeFormat = "yyyy-MM-dd hh:mm";

            // Column references in the Dashboard helper columns AA..AF
            string xRange = $"{dashboard.Name}!$AA$2:$AA${lastRow}";
            string cpuYRange = $"{dashboard.Name}!$AB$2:$AB${lastRow}";
            string ramYRange = $"{dashboard.Name}!$AC$2:$AC${lastRow}";
            string diskYRange = $"{dashboard.Name}!$AD$2:$AD${lastRow}";
            string netYRange = $"{dashboard.Name}!$AE$2:$AE${lastRow}";
            string gpuYRange = $"{dashboard.Name}!$AF$2:$AF${lastRow}";

            // 2) Time-Series Chart (top)
            var tsChart = dashboard.Drawings.AddChart("TimeSeries_System", eChartType.Line);
            // The charts sit 16 rows apart, starting at rows 3, 19, 35 and 51 (the pie chart).
            // SetSize uses pixels, so the row spacing is what keeps them from overlapping.
            tsChart.SetPosition(chartRow, 0, 0, 0);
            tsChart.SetSize(750, 300);
            tsChart.Title.Text = "System Usage Over Time";
            tsChart.Legend.Position = eLegendPosition.Bottom;  // or .Right, etc.
            tsChart.XAxis.Title.Text = "Time (Local)";
            tsChart.XAxis.Format = chartTimeFormat;
            tsChart.YAxis.Title.Text = "Usage (%)";
            tsChart.YAxis.MinValue = 0;
            tsChart.YAxis.MaxValue = 100;

            // Because we want a "time course" or "line" chart, we add 5 numeric series
            #region Charts

            // Chart 1
            var tsCpuSeries = tsChart.Series.Add(cpuYRange, xRange);
            tsCpuSeries.Header = "CPU";

            var tsRamSeries = tsChart.Series.Add(ramYRange, xRange);
            tsRamSeries.Header = "RAM";

            var tsDiskSeries = tsChart.Series.Add(diskYRange, xRange);
            tsDiskSeries.Header = "Disk";

            var tsNetSeries = tsChart.Series.Add(netYRange, xRange);
            tsNetSeries.Header = "Network";

            var tsGpuSeries = tsChart.Series.Add(gpuYRange, xRange);
            tsGpuSeries.Header = "GPU";

            // Chart 2
            int chartRow2 = chartRow + 16;
            // This is a clustered column chart over the same time axis, with one bar per resource
            // per minute. It is not a binned frequency count.
            var histoChart = dashboard.Drawings.AddChart("HistogramChart_System", eChartType.ColumnClustered);
            histoChart.SetPosition(chartRow2, 0, 0, 0);
            histoChart.SetSize(750, 300);
            histoChart.Title.Text = "System Histogram";
            histoChart.Legend.Position = eLegendPosition.Bottom;
            histoChart.XAxis.Format = chartTimeFormat;
            histoChart.YAxis.MinValue = 0;
            histoChart.YAxis.MaxValue = 100;
            histoChart.YAxis.Title.Text = "Usage (%)";

            var histCpuSeries = histoChart.Series.Add(cpuYRange, xRange);
            histCpuSeries.Header = "CPU";

            var histRamSeries = histoChart.Series.Add(ramYRange, xRange);
            histRamSeries.Header = "RAM";

            var histDiskSeries = histoChart.Series.Add(diskYRange, xRange);
            histDiskSeries.Header = "Disk";

            var histNetSeries = histoChart.Series.Add(netYRange, xRange);
            histNetSeries.Header = "Network";

            var histGpuSeries = histoChart.Series.Add(gpuYRange, xRange);
            histGpuSeries.Header = "GPU";

            // Chart 3
            int chartRow3 = chartRow + 32;
            // Plots the same AB..AF values as the time series, not the spike columns AG..AK.
            var spikeChart = dashboard.Drawings.AddChart("SpikeChart_System", eChartType.Line);
            spikeChart.SetPosition(chartRow3, 0, 0, 0);
            spikeChart.SetSize(750, 300);
            spikeChart.Title.Text = "System Spikes";
            spikeChart.Legend.Position = eLegendPosition.Bottom;
            spikeChart.XAxis.Format = chartTimeFormat;
            spikeChart.YAxis.MinValue = 0;
            spikeChart.YAxis.MaxValue = 100;
            spikeChart.YAxis.Title.Text = "Usage (%)";

            var spCpuSeries = spikeChart.Series.Add(cpuYRange, xRange);
            spCpuSeries.Header = "CPU";

            var spRamSeries = spikeChart.Series.Add(ramYRange, xRange);
            spRamSeries.Header = "RAM";

            var spDiskSeries = spikeChart.Series.Add(diskYRange, xRange);
            spDiskSeries.Header = "Disk";

            var spNetSeries = spikeChart.Series.Add(netYRange, xRange);
            spNetSeries.Header = "Network";

            var spGpuSeries = spikeChart.Series.Add(gpuYRange, xRange);
            spGpuSeries.Header = "GPU";

            // threshold => col AZ
            string thresholdRange = $"{dashboard.Name}!$AA$2:$AA${lastRow}";
            // This reads the constant 80 that CreateHelperColumns writes into column AZ, plotted
            // against the same time axis as the other series. It draws as a flat line only if the
            // helper columns already fill AZ2 to AZ{lastRow}.
            string thresholdYRange = $"{dashboard.Name}!$AZ$2:$AZ${lastRow}";
            var thSeries = spikeChart.Series.Add(thresholdYRange, thresholdRange);
            thSeries.Header = "80% Threshold";

            int pieRow = chartRow + 48;
            #endregion


            // Runs after the chart ranges are fixed, because the tall copy it writes into
            // SystemData columns I..K enlarges the sheet's Dimension.
            BuildSystemPivot(package, systemDataSheet);

            // 5) Now build the Pie chart referencing the hidden SysPieData
            BuildSystemPie(dashboard, package, pieRow, 0);
        }


        private void BuildSystemPivot(ExcelPackage package, ExcelWorksheet systemDataSheet)
        {
            // 1) Transform from wide to tall
            systemDataSheet.Cells[1, 9].Value = "Timestamp";
            systemDataSheet.Cells[1, 10].Value = "Resource";
            systemDataSheet.Cells[1, 11].Value = "Usage (%)";

            int lastRow = systemDataSheet.Dimension.End.Row;
            int destRow = 2;

            string[] resources = new[] { "CPU", "RAM", "Disk", "Network", "GPU" };

            // Rows 2 and 3 have no value in column A (the title is in C1 and the headers are in
            // B3..F3), so the null check skips them. Only the timestamped data rows from row 4 on
            // are transformed.
            for (int row = 2; row <= lastRow; row++)
            {
                var dt = systemDataSheet.Cells[row, 1].Value;
                if (dt == null) continue;

                for (int i = 0; i < resources.Length; i++)
                {
                    double usage = systemDataSheet.Cells[row, 2 + i].GetValue<double>();

                    // Each wide row becomes five tall rows, one per resource, so destRow grows
                    // five times as fast as row. For example, 100 minutes gives 500 rows,
                    // I2..K501.
                    systemDataSheet.Cells[destRow, 9].Value = dt;
                    systemDataSheet.Cells[destRow, 9].Style.Numberformat.Format =
                        systemDataSheet.Cells[row, 1].Style.Numberformat.Format;

                    systemDataSheet.Cells[destRow, 10].Value = resources[i];
                    systemDataSheet.Cells[destRow, 11].Value = usage;
                    destRow++;
                }
            }

            // When no row had a timestamp, only the header row exists. No pivot table is added in
            // that case, because a source with no data rows cannot be pivoted.
            if (destRow <= 2) return;
            int finalRow = destRow - 1;

            // The source includes header row 1, because the pivot fields are looked up below by
            // the names "Timestamp", "Resource" and "Usage (%)".
            var pivotSource = systemDataSheet.Cells[1, 9, finalRow, 11];
            var pivotTable = systemDataSheet.PivotTables.Add(
                systemDataSheet.Cells["N2"],
                pivotSource,
                "SystemPivotTable"
            );

            var rowField = pivotTable.Fields["Timestamp"];
            pivotTable.RowFields.Add(rowField);

            var colField = pivotTable.Fields["Resource"];
            pivotTable.ColumnFields.Add(colField);

            var dataField = pivotTable.Fields["Usage (%)"];
            var pivotDataField = pivotTable.DataFields.Add(dataField);
            // Sum is used, yet each (timestamp, resource) pair occurs once in the tall copy, so
            // each cell shows that minute's single value.
            pivotDataField.Function = DataFieldFunctions.Sum;
            pivotDataField.Name = "Sum of Usage";

            pivotTable.UseAutoFormatting = true;
        }

        private void BuildSystemPie(
            ExcelWorksheet dashboard,
            ExcelPackage package,
            int pieRowPos,
            int pieColPos)
        {
            // 1) Create the hidden data => SysPieData
            var (sysPieDataSheet, lastRow) = BuildSystemPieDataHidden(package, dashboard).Result;

            // 2) Insert pie chart
            var pieChart = dashboard.Drawings.AddChart("Pie_System", eChartType.Pie);
            pieChart.SetPosition(pieRowPos, 0, pieColPos, 0);
            pieChart.SetSize(750, 300);
            pieChart.Title.Text = "System CPU Usage Pie Chart";
            pieChart.Legend.Position = eLegendPosition.Bottom;

            // The returned last row is 2 or more whenever a sheet is returned, including the
            // one-row placeholder, so a series is always added.
            if (lastRow > 1)
            {
                // Category labels come from column A and slice values from the Percentage column
                // C, not from the raw totals in column B.
                string catRange = $"{sysPieDataSheet.Name}!$A$2:$A${lastRow}";
                string valRange = $"{sysPieDataSheet.Name}!$C$2:$C${lastRow}";

                pieChart.Series.Add(valRange, catRange);
            }
        }

        public class SystemCPUAggregate
        {
            public string Category { get; set; }
            public double TotalCPU { get; set; }
        }

        private async Task<(ExcelWorksheet, int)> BuildSystemPieDataHidden(
                ExcelPackage package,
                ExcelWorksheet dashboard)
        {
            // The sheet is added before the query runs. When there is no data, it stays empty, and
            // the chart points at the separate placeholder sheet instead.
            var dataSheet = package.Workbook.Worksheets.Add("SysPieData");
            dataSheet.Hidden = eWorkSheetHidden.Hidden;

            // Headers
            dataSheet.Cells[1, 1].Value = "Category";                // e.g. "2025-01-08"
            dataSheet.Cells[1, 2].Value = $"Total{_selectedResource}";
            dataSheet.Cells[1, 3].Value = "Percentage";

            // Group by date => each day is a "slice"
            string sql = @"
                SELECT strftime('%Y-%m-%d', CreatedAt) as Category, SUM(Value) as TotalCPU
                FROM Measurement
                WHERE IsSystem = 1
                  AND TypeId = @typeId
                  AND CreatedAt >= @earliest AND CreatedAt <= @nowLocal
                GROUP BY strftime('%Y-%m-%d', CreatedAt)
            ";

            var parameters = new List<SQLiteParameter>
            {
                new SQLiteParameter("@earliest", DateRange.EnsureUtc(_dateRange.StartDate)),
                new SQLiteParameter("@nowLocal", DateRange.EnsureUtc(_dateRange.EndDate)),
                new SQLiteParameter("@typeId", MapResourceToTypeId(_selectedResource))
            };

            List<SystemCPUAggregate> data;
            using (var db = new LPTDBContext(false, false))
            {
                data = await db.Database
                               .SqlQuery<SystemCPUAggregate>(sql, parameters.ToArray())
                               .ToListAsync().ConfigureAwait(false);
            }

            // If no data, build a dummy sheet
            var grandTotal = data.Sum(d => d.TotalCPU);
            // A zero or negative grand total would make the percentage division meaningless. A
            // single "N/A" row at 100% gives the pie one full slice instead.
            if (data.Count == 0 || grandTotal <= 0)
            {
                // The placeholder goes on its own sheet. The sheet named "SysPieData" added above
                // remains in the workbook either way.
                var dummySheet = package.Workbook.Worksheets.Add("SysPieDataDummy2");
                dummySheet.Cells[1, 1].Value = "Category";
                dummySheet.Cells[1, 2].Value = $"Total{_selectedResource}";
                dummySheet.Cells[1, 3].Value = "Percentage";

                dummySheet.Cells[2, 1].Value = "N/A";
                dummySheet.Cells[2, 2].Value = 1;
                dummySheet.Cells[2, 3].Value = 1;  // 100%
                dummySheet.Cells[2, 3].Style.Numberformat.Format = "0.00%";

                return (dummySheet, 2);
            }

            // Fill real data
            int row = 2;
            foreach (var item in data)
            {
                dataSheet.Cells[row, 1].Value = item.Category;       // e.g. "2025-01-08"
                dataSheet.Cells[row, 2].Value = item.TotalCPU;

                // fraction => percentage of the grand total over all days
                double perc = item.TotalCPU / grandTotal;
                dataSheet.Cells[row, 3].Value = perc;
                dataSheet.Cells[row, 3].Style.Numberformat.Format = "0.00%";

                row++;
            }

            // The pie chart uses A2..A(lastRow), C2..C(lastRow)
            return (dataSheet, row - 1);
        }


        // ---------------- Apps Data ----------------
        public async Task<bool> PopulateAppsData(ExcelWorksheet appsDataSheet)
        {
            // We want columns for each resource: CPU%, RAM%, Disk%, Network%, GPU%
            string[] resources = new string[] { "CPU", "RAM", "Disk", "Network", "GPU" };

            // appsDict: "yyyy-MM-dd HH:mm" => { "CPU"=>123, "RAM"=>234, ... }
            var appsDict = new Dictionary<string, Dictionary<string, double>>(StringComparer.OrdinalIgnoreCase);

            // 1) Fetch usage data for each resource (IsSystem=false)
            foreach (var r in resources)
            {
                int typeId = MapResourceToTypeId(r);

                using (var db = new LPTDBContext(false, false))
                {
                    // same fetch as for the system data, with isSystem=false
                    var list = await LPTDBContext.FetchAndCleanAsync(
                        typeId: typeId,
                        isSystem: false,
                        maxSamples: int.Parse(Properties.Settings.Default.DownSampleCount),
                        startDate: DateRange.EnsureUtc(_dateRange.StartDate),
                        endDate: DateRange.EnsureUtc(_dateRange.EndDate)
                    );

                    // group them by minute => add up usage
                    foreach (var m in list)
                    {
                        // local minute
                        DateTime local = m.CreatedAt.ToLocalTime();
                        // round to minute
                        local = new DateTime(local.Year, local.Month, local.Day, local.Hour, local.Minute, 0);
                        string key = local.ToString("yyyy-MM-dd HH:mm");

                        if (!appsDict.ContainsKey(key))
                            appsDict[key] = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

                        double oldVal = 0;
                        // When the resource has no entry yet, TryGetValue leaves oldVal at 0, so
                        // the first reading starts the sum.
                        appsDict[key].TryGetValue(r, out oldVal);

                        // sum usage across all apps at that minute
                        double newVal = oldVal + m.Value;
                        // Unlike the system data, app readings in the same minute are added up
                        // across all apps and all readings. A column can therefore exceed 100. For
                        // example, two apps at 60% CPU in the same minute give 120.
                        appsDict[key][r] = newVal;
                    }
                }
            }

            // If no data across all resources => return false so the caller can display "No data"
            if (appsDict.Count == 0)
                return false;

            // 2) Sort all timestamps ascending
            var sortedKeys = appsDict.Keys
                                     .Select(x => DateTime.Parse(x))
                                     .OrderBy(x => x)
                                     .ToList();

            // 3) Write headers (starting in column S so we don't overwrite A, B, C)
            //    S1 = "Timestamp", T1 = "CPU (%)", U1 = "RAM (%)", V1 = "Disk (%)", W1 = "Network (%)", X1 = "GPU (%)"
            appsDataSheet.Cells["S1"].Value = "Timestamp";
            for (int i = 0; i < resources.Length; i++)
                appsDataSheet.Cells[1, 20 + i].Value = resources[i] + " (%)";

            // 4) Fill rows
            int rowIndex = 2;
            foreach (var dt in sortedKeys)
            {
                // Write the time in column S
                appsDataSheet.Cells[rowIndex, 19].Value = dt.ToOADate();
                appsDataSheet.Cells[rowIndex, 19].Style.Numberformat.Format = "yyyy-MM-dd HH:mm"; // Apply format

                // Distinct column for each resource => T..X
                var rowDict = appsDict[dt.ToString("yyyy-MM-dd HH:mm")];
                for (int c = 0; c < resources.Length; c++)
                {
                    // A resource with no reading in that minute leaves val at its default of 0.
                    rowDict.TryGetValue(resources[c], out double val);
                    appsDataSheet.Cells[rowIndex, 20 + c].Value = val;
                }
                rowIndex++;
            }

            // ---- Now: Build Aggregated Data in separate columns 'Z'+ ----
            var dictByName = new Dictionary<string, Dictionary<string, double>>(StringComparer.OrdinalIgnoreCase);

            using (var db = new LPTDBContext(false, false))
            {
                // Group by AppName and sum each resource type
                string sql = @"
                    SELECT 
                        m.AppName,
                        SUM(CASE WHEN mt.Name = '%CPU Utilization' THEN m.Value ELSE 0 END) AS AppTotalCPUUsage,
                        SUM(CASE WHEN mt.Name = '%RAM Utilization' THEN m.Value ELSE 0 END) AS AppTotalRAMUsage,
                        SUM(CASE WHEN mt.Name = '%Disk Utilization' THEN m.Value ELSE 0 END) AS AppTotalDiskUsage,
                        SUM(CASE WHEN mt.Name = '%Network Utilization' THEN m.Value ELSE 0 END) AS AppTotalNetworkUsage,
                        SUM(CASE WHEN mt.Name = '%GPU Utilization' THEN m.Value ELSE 0 END) AS AppTotalGPUUsage
                    FROM Measurement m
                    INNER JOIN MeasurementType mt ON m.TypeId = mt.Id
                    WHERE m.IsSystem = 0
                      AND m.CreatedAt >= @earliest
                      AND m.CreatedAt <= @nowLocal
                    GROUP BY m.AppName
                    ORDER BY m.AppName
                ";
                // We'll run the query
                var parms = new List<SQLiteParameter>()
                {
                    new SQLiteParameter("@earliest", DateRange.EnsureUtc(_dateRange.StartDate)),
                    new SQLiteParameter("@nowLocal", DateRange.EnsureUtc(_dateRange.EndDate))
                };

                // SqlQuery maps the result columns to AppTotalsRow properties by name, so each SQL
                // alias must match a property name exactly.
                var rows = await db.Database
                                   .SqlQuery<AppTotalsRow>(sql, parms.ToArray())
                                   .ToListAsync();

                // rows = List of AppTotalsRow objects:
                // { AppName="Notepad", AppTotalCPUUsage=..., AppTotalRAMUsage=..., ...,}

                // We'll place them in dictByName => { "Notepad" => {"Total_CPU"=..., "Total_RAM"=..., ...}, }
                foreach (var r in rows)
                {
                    // Rows with an empty or blank AppName are dropped. They could not act as a
                    // dropdown entry or as a header suffix.
                    if (string.IsNullOrWhiteSpace(r.AppName)) continue;

                    if (!dictByName.ContainsKey(r.AppName))
                        dictByName[r.AppName] = new Dictionary<string, double>();

                    dictByName[r.AppName]["Total_CPU_Usage"] = r.AppTotalCPUUsage;
                    dictByName[r.AppName]["Total_RAM_Usage"] = r.AppTotalRAMUsage;
                    dictByName[r.AppName]["Total_Disk_Usage"] = r.AppTotalDiskUsage;
                    dictByName[r.AppName]["Total_Network_Usage"] = r.AppTotalNetworkUsage;
                    dictByName[r.AppName]["Total_GPU_Usage"] = r.AppTotalGPUUsage;
                }
            }

            // Now we have a dictionary of AppName => multiple numeric columns
            // Let's write those out to columns Z..AE, one row per AppName
            appsDataSheet.Cells[1, 26].Value = "AppName";
            for (int i = 0; i < resources.Length; i += 1)
            {
                // These header strings equal the keys filled in above, for example
                // "Total_CPU_Usage", so the lookup below finds every key.
                appsDataSheet.Cells[1, 27 + i].Value = $"Total_{resources[i]}_Usage";
            }

            int aggRow = 2;
            foreach (var kvp in dictByName)
            {
                appsDataSheet.Cells[aggRow, 26].Value = kvp.Key;
                for (int i = 0; i < resources.Length; i += 1)
                {
                    // e.g. "Total_CPU_Usage"
                    appsDataSheet.Cells[aggRow, 27 + i].Value = kvp.Value[$"Total_{resources[i]}_Usage"];
                }

                aggRow++;
            }

            // Last row of the Z..AE totals block. It stays 1 when there are no apps.
            _lastAggregatedRow = aggRow - 1;

            var appDictByName = new Dictionary<string, List<AppTemporalRow>>(StringComparer.OrdinalIgnoreCase);

            using (var db = new LPTDBContext(false, false))
            {
                string sql = @"
                    SELECT 
                        m.AppName,
                        m.CreatedAt AS Timestamp,
                        IFNULL(MAX(CASE WHEN mt.ID = 1 THEN m.Value END), 0) AS CPU,
                        IFNULL(MAX(CASE WHEN mt.ID = 2 THEN m.Value END), 0) AS RAM,
                        IFNULL(MAX(CASE WHEN mt.ID = 3 THEN m.Value END), 0) AS Disk,
                        IFNULL(MAX(CASE WHEN mt.ID = 4 THEN m.Value END), 0) AS Network,
                        IFNULL(MAX(CASE WHEN mt.ID = 5 THEN m.Value END), 0) AS GPU
                    FROM Measurement m
                    INNER JOIN MeasurementType mt ON m.TypeId = mt.ID
                    WHERE m.IsSystem = 0
                      AND m.CreatedAt >= @earliest
                      AND m.CreatedAt <= @nowLocal
                    GROUP BY m.AppName, m.CreatedAt
                    ORDER BY m.AppName, m.CreatedAt
                ";

                var parms = new List<SQLiteParameter>()
            {
                new SQLiteParameter("@earliest", DateRange.EnsureUtc(_dateRange.StartDate)),
                new SQLiteParameter("@nowLocal", DateRange.EnsureUtc(_dateRange.EndDate))
            };

                var rows = await db.Database
                                   .SqlQuery<AppTemporalRow>(sql, parms.ToArray())
                                   .ToListAsync();

                // each row => AppName=..., Timestamp={DateTime}, CPU=..., RAM=..., Disk=..., Network=..., GPU=...
                foreach (var r in rows)
                {
                    if (string.IsNullOrWhiteSpace(r.AppName)) continue;

                    if (!appDictByName.ContainsKey(r.AppName))
                        appDictByName[r.AppName] = new List<AppTemporalRow>();

                    appDictByName[r.AppName].Add(r);
                }

                // Now we have a dictionary of AppName => multiple rows (times). We'll place them in columns AG.. (starting col=33).

                // Start writing the detailed data for each app (including timestamps)
                int colNum = 33; // Starting column for detailed timestamps and usage
                foreach (var appName in appDictByName.Keys)
                {
                    // The header text is "<Kind>_<AppName>". The selection formulas in
                    // CreateHelperColumns find an app's columns by building the same text from J1.
                    appsDataSheet.Cells[1, colNum].Value = $"Timestamp_{appName}";
                    appsDataSheet.Cells[1, colNum + 1].Value = $"CPU_{appName}";
                    appsDataSheet.Cells[1, colNum + 2].Value = $"RAM_{appName}";
                    appsDataSheet.Cells[1, colNum + 3].Value = $"Disk_{appName}";
                    appsDataSheet.Cells[1, colNum + 4].Value = $"Network_{appName}";
                    appsDataSheet.Cells[1, colNum + 5].Value = $"GPU_{appName}";

                    int rowCount = 2; // Start filling rows
                    foreach (var appLog in appDictByName[appName])
                    {
                        // Write the timestamp for the specific app and its details
                        appsDataSheet.Cells[rowCount, colNum].Value = appLog.Timestamp.ToLocalTime().ToOADate();
                        appsDataSheet.Cells[rowCount, colNum].Style.Numberformat.Format = "yyyy-MM-dd HH:mm";
                        appsDataSheet.Cells[rowCount, colNum + 1].Value = appLog.CPU;
                        appsDataSheet.Cells[rowCount, colNum + 2].Value = appLog.RAM;
                        appsDataSheet.Cells[rowCount, colNum + 3].Value = appLog.Disk;
                        appsDataSheet.Cells[rowCount, colNum + 4].Value = appLog.Network;
                        appsDataSheet.Cells[rowCount, colNum + 5].Value = appLog.GPU;

                        rowCount++;
                    }

                    colNum += 7; // Move 7 columns further for the next app
                }
            }

            // Return whether we found real data
            return (appsDict.Count > 0) || (dictByName.Count > 0) || (appDictByName.Count > 0);
        }

        /// <summary>
        /// Creates the app names dropdown in J1
        /// using the app names listed in column Z from row 2.
        /// </summary>
        public void AddAppDropdowns(ExcelWorksheet appsDataSheet)
        {
            var appNamesVal = appsDataSheet.DataValidations.AddListValidation("J1");
            int nameRow = 2;
            // Reads the names from Z2 down until the first empty cell. Any name after a gap in
            // column Z is not offered.
            while (appsDataSheet.Cells[nameRow, 26].Value != null &&
                   !string.IsNullOrWhiteSpace(appsDataSheet.Cells[nameRow, 26].Text))
            {
                // The names become a literal list in the validation, not a reference to column Z.
                // Later edits to column Z do not change the dropdown.
                appNamesVal.Formula.Values.Add(appsDataSheet.Cells[nameRow, 26].Text);
                nameRow++;
            }

            appsDataSheet.Cells["I1"].Value = "Select Utilization:";
            appsDataSheet.Row(1).Height = 25;

            // ensure wide columns for dropdown
            appsDataSheet.Column(9).Width = 25;
            appsDataSheet.Column(10).Width = 25;

            // style
            var dropdownRange = appsDataSheet.Cells["I1:J1"];
            dropdownRange.Style.Border.Top.Style = ExcelBorderStyle.Thick;
            dropdownRange.Style.Border.Left.Style = ExcelBorderStyle.Thick;
            dropdownRange.Style.Border.Right.Style = ExcelBorderStyle.Thick;
            dropdownRange.Style.Border.Bottom.Style = ExcelBorderStyle.Thick;
            // border color
            dropdownRange.Style.Border.Top.Color.SetColor(System.Drawing.Color.Black);
            dropdownRange.Style.Border.Left.Color.SetColor(System.Drawing.Color.Black);
            dropdownRange.Style.Border.Right.Color.SetColor(System.Drawing.Color.Black);
            dropdownRange.Style.Border.Bottom.Color.SetColor(System.Drawing.Color.Black);
            // font
            dropdownRange.Style.Font.Size = 14;
            dropdownRange.Style.Font.Bold = true;
            dropdownRange.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            dropdownRange.Style.VerticalAlignment = ExcelVerticalAlignment.Center;

            // Preselects the first app, so the INDEX/MATCH selection columns show data as soon as
            // the file opens. If Z2 is empty, J1 is empty and those formulas return #N/A.
            appsDataSheet.Cells["J1"].Value = appsDataSheet.Cells[2, 26].Text;
        }

        public void CreateHelperColumns(
    ExcelWorksheet dashboard,
    ExcelWorksheet systemDataSheet,
    ExcelWorksheet appsDataSheet,
    bool appHasData)
        {
            // 1) Copy System Data from 'SystemData' => 'Dashboard' AA..AF to unify X/Y
            //    We replicate the time => column A, cpu => B, ram => C, disk => D, net => E, gpu => F
            //    into Dashboard columns AA => time, AB => CPU_ShowHide, AC => RAM_ShowHide, AD => Disk_ShowHide, AE => Network_ShowHide, AF => GPU_ShowHide
            //    We'll copy from row=4..lastRow
            int lastRowSystem = systemDataSheet.Dimension.End.Row;

            // Let's define the header row in Dashboard => row=1
            dashboard.Cells[1, 27].Value = "Time (System)";      // col=27 => "AA"
            dashboard.Cells[1, 28].Value = "CPU_ShowHide (%)";   // col=28 => "AB"
            dashboard.Cells[1, 29].Value = "RAM_ShowHide (%)";   // col=29 => "AC"
            dashboard.Cells[1, 30].Value = "Disk_ShowHide (%)";  // col=30 => "AD"
            dashboard.Cells[1, 31].Value = "Network_ShowHide (%)"; // col=31 => "AE"
            dashboard.Cells[1, 32].Value = "GPU_ShowHide (%)";   // col=32 => "AF"

            // The data in SystemData's row=4..lastRowSystem,
            // col=1 => time, col=2..6 => cpu, ram, disk, net, gpu
            for (int r = 4; r <= lastRowSystem; r++)
            {
                // Offset by two rows so that SystemData row 4, the first data row, lands on
                // Dashboard row 2, directly under the header in row 1. The chart ranges built in
                // BuildSystemDashboardCharts start at row 2 and end at SystemData End.Row - 2 for
                // the same reason.
                dashboard.Cells[r - 2, 27].Formula = $"=SystemData!A{r}";  // time
                dashboard.Cells[r - 2, 28].Formula = $"=SystemData!B{r}";  // Cpu
                dashboard.Cells[r - 2, 29].Formula = $"=SystemData!C{r}";  // Ram
                dashboard.Cells[r - 2, 30].Formula = $"=SystemData!D{r}";  // disk
                dashboard.Cells[r - 2, 31].Formula = $"=SystemData!E{r}";  // network
                dashboard.Cells[r - 2, 32].Formula = $"=SystemData!F{r}";  // gpu
            }

            // 2) Build spike columns for each resource
            //    AG..AK => col=33..37
            //    Each row=2..lastRowSystem => IF(AB2>80, AB2, NA())
            dashboard.Cells[1, 33].Value = "CPU_Spike (%)";    // header AG
            dashboard.Cells[1, 34].Value = "RAM_Spike (%)";    // header AH
            dashboard.Cells[1, 35].Value = "Disk_Spike (%)";   // header AI
            dashboard.Cells[1, 36].Value = "Network_Spike (%)"; // header AJ
            dashboard.Cells[1, 37].Value = "GPU_Spike (%)";    // header AK

            for (int row = 2; row <= lastRowSystem; row++)
            {
                // NA() produces #N/A instead of 0 for values at or below 80. Line charts leave
                // #N/A points out, so only the spikes above 80 are drawn.
                dashboard.Cells[row, 33].Formula = $"=IF(AB{row}>80, AB{row}, NA())";
                dashboard.Cells[row, 34].Formula = $"=IF(AC{row}>80, AC{row}, NA())";
                dashboard.Cells[row, 35].Formula = $"=IF(AD{row}>80, AD{row}, NA())";
                dashboard.Cells[row, 36].Formula = $"=IF(AE{row}>80, AE{row}, NA())";
                dashboard.Cells[row, 37].Formula = $"=IF(AF{row}>80, AF{row}, NA())";

                // Column 52 is AZ. The constant 80 here is the series the spike chart reads as its
                // "80% Threshold" line, and it must cover the same rows as AA.
                dashboard.Cells[row, 52].Value = 80;
            }

            // 3) Now if appHasData is false, skip the Apps data columns
            //    Otherwise we replicate the same from appsDataSheet => 'AL..AQ' + spikes AR..AV on dashboard
            //    And add the selection columns in appsDataSheet.
            if (!appHasData)
            {
                return;
            }

            // We'll do the same approach:
            // a) We find the last row in appsDataSheet that has data in the S col
            //    (col=19 => 'S')
            int lastRowApps = appsDataSheet.Dimension.End.Row;
            // Scans upward for the last row with a value in column S. The other blocks (totals in
            // Z, per-app details from AG) can make the sheet's Dimension reach further down than
            // the S..X rows.
            for (int r = lastRowApps; r >= 1; r--)
            {
                var val = appsDataSheet.Cells[r, 19].Value;
                if (val != null && !string.IsNullOrWhiteSpace(val.ToString()))
                {
                    lastRowApps = r;
                    break;
                }
            }

            // b) Copy from appsDataSheet => dashboard columns AL..AQ
            //    Because we've already used AG..AK for systemSpikes, we push apps data to the right
            //    => col=38..43 => AL(38), AM(39), AN(40), AO(41), AP(42), AQ(43)
            dashboard.Cells[1, 38].Value = "Time (Apps)";
            dashboard.Cells[1, 39].Value = "CPU_AppsShowHide (%)";
            dashboard.Cells[1, 40].Value = "RAM_AppsShowHide (%)";
            dashboard.Cells[1, 41].Value = "Disk_AppsShowHide (%)";
            dashboard.Cells[1, 42].Value = "Network_AppsShowHide (%)";
            dashboard.Cells[1, 43].Value = "GPU_AppsShowHide (%)";

            // AppsData row r maps to Dashboard row r with no offset, because both start their data
            // at row 2.
            for (int r = 2; r <= lastRowApps; r++)
            {
                // time => col=19 => "S"
                dashboard.Cells[r, 38].Formula = $"=AppsData!S{r}";
                // CPU => col=20 => "T"
                dashboard.Cells[r, 39].Formula = $"=AppsData!T{r}";
                // RAM => col=21 => "U"
                dashboard.Cells[r, 40].Formula = $"=AppsData!U{r}";
                // Disk => col=22 => "V"
                dashboard.Cells[r, 41].Formula = $"=AppsData!V{r}";
                // Network => col=23 => "W"
                dashboard.Cells[r, 42].Formula = $"=AppsData!W{r}";
                //GPU => col=24 => "X"
                dashboard.Cells[r, 43].Formula = $"=AppsData!X{r}";
            }

            // c) Spike columns for apps
            //    => AR(44), AS(45), ..., AV(48)
            dashboard.Cells[1, 44].Value = "CPU_AppsSpike (%)";
            dashboard.Cells[1, 45].Value = "RAM_AppsSpike (%)";
            dashboard.Cells[1, 46].Value = "Disk_AppsSpike (%)";
            dashboard.Cells[1, 47].Value = "Network_AppsSpike (%)";
            dashboard.Cells[1, 48].Value = "GPU_AppsSpike (%)";

            for (int r = 2; r <= lastRowApps; r++)
            {
                // For CPU => AR (col=44) referencing AM => col=39
                dashboard.Cells[r, 44].Formula = $"=IF(AM{r}>80, AM{r}, NA())";
                // For RAM => AS (col=45) referencing AN => col=40
                dashboard.Cells[r, 45].Formula = $"=IF(AN{r}>80, AN{r}, NA())";
                // For Disk => AT (col=46) referencing AO => col=41
                dashboard.Cells[r, 46].Formula = $"=IF(AO{r}>80, AO{r}, NA())";
                // For Network => AU (col=47) referencing AP => col=42
                dashboard.Cells[r, 47].Formula = $"=IF(AP{r}>80, AP{r}, NA())";
                // for GPU => AV (col=48) referencing AQ => col=43
                dashboard.Cells[r, 48].Formula = $"=IF(AQ{r}>80, AQ{r}, NA())";
            }

            // 4) Now add selection columns in appsDataSheet that filter by $J$1
            // They go right after the last used column, one gap column in between.
            // The per-app detail columns start at col=33 => "AG".

            // 4a) Gather detail col range
            int lastDetailCol = appsDataSheet.Dimension.End.Column;
            string lastDetailColLetter = GetExcelColumnLetter(lastDetailCol);
            // The MATCH range is header row 1 from AG to the last detail column, so only the
            // per-app headers are searched.
            string detailHeaderRange = $"AG$1:${lastDetailColLetter}$1";            // e.g. "AG$1:$AK$1"
            // Whole columns are used, so INDEX(..., ROW(), ...) returns the value from the same
            // row as the formula. Row r of a selection column shows row r of the chosen app's
            // column.
            string detailColumnsRange = $"AG:{lastDetailColLetter}";              // e.g. "AG:AK"

            appsDataSheet.Cells[1, lastDetailCol + 2].Value = "Timestamp_Select";
            appsDataSheet.Cells[1, lastDetailCol + 3].Value = "CPU_Select (%)";
            appsDataSheet.Cells[1, lastDetailCol + 4].Value = "RAM_Select (%)";
            appsDataSheet.Cells[1, lastDetailCol + 5].Value = "Disk_Select (%)";
            appsDataSheet.Cells[1, lastDetailCol + 6].Value = "Network_Select (%)";
            appsDataSheet.Cells[1, lastDetailCol + 7].Value = "GPU_Select (%)";
            appsDataSheet.Cells[1, lastDetailCol + 8].Value = "Threshold (%)";

            // The measurement detail columns for apps are e.g. "Timestamp_Notepad", "CPU_Notepad", "RAM_Notepad", etc.
            // We only show them if $J$1 matches that appName,
            // using INDEX + MATCH against the header row.

            int detailLastRow = appsDataSheet.Dimension.End.Row;
            for (int r = 2; r <= detailLastRow; r++)
            {
                // Timestamp_Select => "Timestamp_Notepad" if J1=Notepad
                appsDataSheet.Cells[r, lastDetailCol + 2].Formula =
                    $"=INDEX({detailColumnsRange}, ROW(), MATCH(\"Timestamp_\" & $J$1, {detailHeaderRange}, 0))";
                appsDataSheet.Cells[r, lastDetailCol + 2].Style.Numberformat.Format = "yyyy-MM-dd HH:mm";

                // CPU_Select
                appsDataSheet.Cells[r, lastDetailCol + 3].Formula =
                    $"=INDEX({detailColumnsRange}, ROW(), MATCH(\"CPU_\" & $J$1, {detailHeaderRange}, 0))";

                // RAM_Select
                appsDataSheet.Cells[r, lastDetailCol + 4].Formula =
                    $"=INDEX({detailColumnsRange}, ROW(), MATCH(\"RAM_\" & $J$1, {detailHeaderRange}, 0))";

                // Disk_Select
                appsDataSheet.Cells[r, lastDetailCol + 5].Formula =
                    $"=INDEX({detailColumnsRange}, ROW(), MATCH(\"Disk_\" & $J$1, {detailHeaderRange}, 0))";

                // Network_Select
                appsDataSheet.Cells[r, lastDetailCol + 6].Formula =
                    $"=INDEX({detailColumnsRange}, ROW(), MATCH(\"Network_\" & $J$1, {detailHeaderRange}, 0))";

                // GPU_Select
                appsDataSheet.Cells[r, lastDetailCol + 7].Formula =
                    $"=INDEX({detailColumnsRange}, ROW(), MATCH(\"GPU_\" & $J$1, {detailHeaderRange}, 0))";

                // Threshold => just 80
                appsDataSheet.Cells[r, lastDetailCol + 8].Value = 80;
            }

        }

        private string GetExcelColumnLetter(int colIndex)
        {
            // Example: 26 => "Z", 27 => "AA"...
            string columnLetter = string.Empty;
            while (colIndex > 0)
            {
                // Columns are numbered from 1 with no zero digit, so one is subtracted before
                // taking the remainder. For example, 28 gives mod 1 ("B"), then (28-1-1)/26 = 1
                // gives mod 0 ("A"), so the result is "AB".
                int mod = (colIndex - 1) % 26;
                // 65 is the char code of 'A'. Each step prepends the next letter to the left.
                columnLetter = Convert.ToChar(65 + mod) + columnLetter;
                colIndex = (colIndex - mod - 1) / 26;
            }
            return columnLetter;
        }

        private class AppTemporalRow
        {
            public string AppName { get; set; }
            public DateTime Timestamp { get; set; }
            public double CPU { get; set; }
            public double RAM { get; set; }
            public double Disk { get; set; }
            public double Network { get; set; }
            public double GPU { get; set; }
        }

        /// <summary>
        /// Helper class to store aggregated totals per AppName.
        /// </summary>
        public class AppTotalsRow
        {
            public string AppName { get; set; }
            public double AppTotalCPUUsage { get; set; }
            public double AppTotalRAMUsage { get; set; }
            public double AppTotalDiskUsage { get; set; }
            public double AppTotalNetworkUsage { get; set; }
            public double AppTotalGPUUsage { get; set; }
        }


        /// <summary>
        /// Total usage of the selected resource per app, for the apps pie data.
        /// </summary>
        public class AppCpuAggregate
        {
            public string AppName { get; set; }
            public double TotalCPU { get; set; }
        }

        /// <summary>
        /// Provide a SQL aggregator for a pie chart of CPU usage by app (non-system),
        /// then build a hidden sheet so we can reference it in the chart.
        /// </summary>
        private async Task<(ExcelWorksheet, int)> BuildAppsPieDataHidden(
            ExcelPackage package,
            ExcelWorksheet dashboard)
        {
            // Added before the query runs. When there is no data, it stays empty next to the
            // placeholder sheet.
            var dataSheet = package.Workbook.Worksheets.Add("PieData");
            dataSheet.Hidden = eWorkSheetHidden.Hidden;

            // Headers
            dataSheet.Cells[1, 1].Value = "AppName";
            dataSheet.Cells[1, 2].Value = $"Total{_selectedResource}";
            dataSheet.Cells[1, 3].Value = "Percentage";

            string sql = @"
                SELECT AppName, SUM(Value) as TotalCPU
                FROM Measurement
                WHERE IsSystem = 0
                  AND TypeId = @typeid
                  AND CreatedAt >= @earliest AND CreatedAt <= @nowLocal
                GROUP BY AppName
            ";

            var parameters = new List<SQLiteParameter>
            {
                new SQLiteParameter("@earliest", DateRange.EnsureUtc(_dateRange.StartDate)),
                new SQLiteParameter("@nowLocal", DateRange.EnsureUtc(_dateRange.EndDate)),
                new SQLiteParameter("@typeid", MapResourceToTypeId(_selectedResource))
            };

            // We'll run the query asynchronously
            List<AppCpuAggregate> data;
            using (var db = new LPTDBContext(false, false))
            {
                data = await db.Database
                               .SqlQuery<AppCpuAggregate>(sql, parameters.ToArray())
                               .ToListAsync().ConfigureAwait(false);
            }

            // Compute the grand total CPU usage
            var grandTotal = data.Sum(d => d.TotalCPU);

            // If no data or total CPU is zero, build a dummy sheet
            if (data.Count == 0 || grandTotal <= 0)
            {
                var dummySheet = package.Workbook.Worksheets.Add("AppsPieDataDummy2");
                dummySheet.Cells[1, 1].Value = "AppName";
                dummySheet.Cells[1, 2].Value = $"Total{_selectedResource}";
                dummySheet.Cells[1, 3].Value = "Percentage";

                dummySheet.Cells[2, 1].Value = "No Data";
                dummySheet.Cells[2, 2].Value = 1;
                dummySheet.Cells[2, 3].Value = 1;  // 100% fill
                dummySheet.Cells[2, 3].Style.Numberformat.Format = "0.00%";

                // We return lastRow = 2 => so the chart's ref range is A2:A2
                return (dummySheet, 2);
            }

            // Otherwise fill in the real data
            int row = 2;
            foreach (var item in data)
            {
                dataSheet.Cells[row, 1].Value = item.AppName;  // "AppName"
                dataSheet.Cells[row, 2].Value = item.TotalCPU; // "TotalCpu"

                // Compute fraction => column 3 is "Percentage"
                double perc = item.TotalCPU / grandTotal; // e.g. 0.2345 => ~23.45%
                dataSheet.Cells[row, 3].Value = perc;

                // the pie chart's category range is $A$2:$A$(lastRow) and the values range is $C$2:$C$(lastRow)
                dataSheet.Cells[row, 3].Style.Numberformat.Format = "0.00%";

                row++;
            }

            // Return the hidden data sheet plus the last row for chart references
            return (dataSheet, row - 1);
        }

        /// <summary>
        /// Charts the app picked in the J1 drop-down on AppsData: the *_Select columns and their
        /// threshold that CreateHelperColumns lays out after the per-app details.
        /// </summary>
        public void BuildAppsCharts(ExcelWorksheet appsDataSheet, ExcelPackage package)
        {
            int selectCol = 1;
            while (appsDataSheet.Cells[1, selectCol].Text != "Timestamp_Select") selectCol++;
            int lastRow = appsDataSheet.Dimension.End.Row;
            string Range(int col) => $"{appsDataSheet.Name}!${GetExcelColumnLetter(col)}$2:${GetExcelColumnLetter(col)}${lastRow}";

            // Columns A..R hold no data, so the chart goes there, under the J1 drop-down's row.
            var chart = appsDataSheet.Drawings.AddChart("TimeSeries_SelectedApp", eChartType.Line);
            chart.SetPosition(2, 0, 0, 0);
            chart.SetSize(750, 300);
            chart.Title.Text = "Selected App Usage Over Time";
            chart.Legend.Position = eLegendPosition.Bottom;
            chart.YAxis.Title.Text = "Usage (%)";
            chart.YAxis.MinValue = 0;

            string[] headers = { "CPU", "RAM", "Disk", "Network", "GPU", "80% Threshold" };
            for (int i = 0; i < headers.Length; i++)
            {
                chart.Series.Add(Range(selectCol + 1 + i), Range(selectCol)).Header = headers[i];
            }
        }

        /// <summary>
        /// The apps side of BuildSystemDashboardCharts, right of the system charts: time series,
        /// histogram and spikes over the Dashboard helper columns AL..AV, then the apps pie.
        /// </summary>
        public void BuildAppsDashboardCharts(
            ExcelWorksheet dashboard,
            ExcelWorksheet appsDataSheet,
            ExcelPackage package)
        {
            dashboard.Cells["S2"].Style.Numberformat.Format = "@";
            dashboard.Cells["S2"].Value = "Apps Utilization Graphs";
            dashboard.Cells["S2"].Style.Font.Size = 14;
            dashboard.Cells["S2"].Style.Font.Bold = true;
            dashboard.Cells["S2"].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

            int chartRow = 3;
            int chartCol = 13;

            // CreateHelperColumns fills AL from row 2 down to the last AppsData time.
            int lastRow = 2;
            while (!string.IsNullOrEmpty(dashboard.Cells[lastRow + 1, 38].Formula)) lastRow++;
            string xRange = $"{dashboard.Name}!$AL$2:$AL${lastRow}";

            // Values summed over apps can pass 100, so unlike the system charts no maximum is set.
            string[] resources = { "CPU", "RAM", "Disk", "Network", "GPU" };
            var charts = new (string Name, eChartType Type, string Title, int FirstCol)[]
            {
                ("TimeSeries_Apps", eChartType.Line, "Apps Usage Over Time", 39),          // AM..AQ
                ("HistogramChart_Apps", eChartType.ColumnClustered, "Apps Histogram", 39), // AM..AQ
                ("SpikeChart_Apps", eChartType.Line, "Apps Spikes", 44)                    // AR..AV
            };
            for (int c = 0; c < charts.Length; c++)
            {
                var chart = dashboard.Drawings.AddChart(charts[c].Name, charts[c].Type);
                chart.SetPosition(chartRow + 16 * c, 0, chartCol, 0);
                chart.SetSize(750, 300);
                chart.Title.Text = charts[c].Title;
                chart.Legend.Position = eLegendPosition.Bottom;
                chart.XAxis.Format = "yyyy-MM-dd hh:mm";
                chart.YAxis.Title.Text = "Usage (%)";
                chart.YAxis.MinValue = 0;
                for (int i = 0; i < resources.Length; i++)
                {
                    string col = GetExcelColumnLetter(charts[c].FirstCol + i);
                    chart.Series.Add($"{dashboard.Name}!${col}$2:${col}${lastRow}", xRange).Header = resources[i];
                }
            }

            var (appsPieDataSheet, pieLastRow) = BuildAppsPieDataHidden(package, dashboard).Result;
            var pieChart = dashboard.Drawings.AddChart("Pie_Apps", eChartType.Pie);
            pieChart.SetPosition(chartRow + 48, 0, chartCol, 0);
            pieChart.SetSize(750, 300);
            pieChart.Title.Text = "Apps CPU Usage Pie Chart";
            pieChart.Legend.Position = eLegendPosition.Bottom;
            pieChart.Series.Add($"{appsPieDataSheet.Name}!$C$2:$C${pieLastRow}", $"{appsPieDataSheet.Name}!$A$2:$A${pieLastRow}");
        }

        /// <summary>
        /// Removes any drawing with the given name from the sheet, to avoid duplicates.
        /// </summary>
        private void RemoveIfExists(ExcelWorksheet sheet, string chartName)
        {
            // The code expects null when the sheet has no drawing with this name. Without removing
            // the old drawing, adding a chart with the same name again would clash.
            var existingDrawing = sheet.Drawings[chartName];
            if (existingDrawing != null)
            {
                sheet.Drawings.Remove(existingDrawing);
            }
        }

        /// <summary>
        /// Maps "CPU","RAM","Disk","Network","GPU" => typeId in the database
        /// </summary>
        private static int MapResourceToTypeId(string resource)
        {
            // ToLower makes the match case-insensitive. Any unknown name falls through to the
            // default.
            switch (resource.ToLower())
            {
                case "cpu": return 1;
                case "ram": return 2;
                case "disk": return 3;
                case "network": return 4;
                case "gpu": return 5;
                // Any name not listed maps to 2, the same id as "ram".
                default: return 2;
            }
        }
    }
}
