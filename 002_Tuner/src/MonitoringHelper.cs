/*
 * Holds CPU, memory, storage, network and GPU usage figures for the whole system and for a single
 * app. Every double that enters through a setter or constructor goes through ValidationHelper,
 * which throws on NaN or infinity and clamps anything else to 0 through 100. SystemMonitoringData
 * has its five averages replaced as a group. AppMonitoringData also adds each sample into running
 * totals under a lock, merging per-card GPU usage by name. Its GPU data is a dictionary with a
 * boxed double under "TotalGpuUsage" and a list of (Name, Usage) tuples under "GpuSpecificUsage".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Resources;
using TunerHelper;
using Application = System.Windows.Application;

#pragma warning disable

/// <summary>
/// System-wide snapshot: it keeps no totals or sample count, and each update overwrites all five
/// values.
/// </summary>
public class SystemMonitoringData
{
    private double _cpuAvg;
    private double _memAvg;
    private double _storAvg;
    private double _netAvg;
    private double _gpuAvg;
    /// <summary>
    /// The value Reset writes; it already lies inside the validated range.
    /// </summary>
    private const double MinValue = 0.0;

    public double CPUAvg
    {
        get => _cpuAvg;
        // Out-of-range input is clamped, not rejected: 120 is stored as 100 and -3 as 0. NaN or
        // infinity throws ArgumentException and leaves the field as it was.
        set
        {
            ValidationHelper.ValidateValue(nameof(CPUAvg), ref value);
            _cpuAvg = value;
        }
    }
    public double MemAvg
    {
        get => _memAvg;
        set
        {
            ValidationHelper.ValidateValue(nameof(MemAvg), ref value);
            _memAvg = value;
        }
    }
    public double StorAvg
    {
        get => _storAvg;
        set
        {
            ValidationHelper.ValidateValue(nameof(StorAvg), ref value);
            _storAvg = value;
        }
    }
    public double NetAvg
    {
        get => _netAvg;
        set
        {
            ValidationHelper.ValidateValue(nameof(NetAvg), ref value);
            _netAvg = value;
        }
    }
    public double GPUAvg
    {
        get => _gpuAvg;
        set
        {
            ValidationHelper.ValidateValue(nameof(GPUAvg), ref value);
            _gpuAvg = value;
        }
    }
    /// <summary>
    /// Reset leaves every average at zero.
    /// </summary>
    public SystemMonitoringData()
    {
        try
        {
            Reset();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Failed to initialize SystemMonitoringData", ex);
        }
    }
    public SystemMonitoringData(double cpuAvg, double memAvg, double storAvg, double netAvg, double gpuAvg)
    {
        try
        {
            // A NaN or infinite argument surfaces as ArgumentException wrapping the helper's
            // exception.
            ValidateAndSetValues(cpuAvg, memAvg, storAvg, netAvg, gpuAvg);
        }
        catch (ArgumentException ex)
        {
            throw new ArgumentException("Invalid values provided to constructor", ex);
        }
    }
    /// <summary>
    /// All five values are checked before any field is written, so a bad last argument leaves the
    /// earlier fields untouched.
    /// </summary>
    private void ValidateAndSetValues(double cpuAvg, double memAvg, double storAvg, double netAvg, double gpuAvg)
    {
        ValidationHelper.ValidateValue(nameof(CPUAvg), ref cpuAvg);
        ValidationHelper.ValidateValue(nameof(MemAvg), ref memAvg);
        ValidationHelper.ValidateValue(nameof(StorAvg), ref storAvg);
        ValidationHelper.ValidateValue(nameof(NetAvg), ref netAvg);
        ValidationHelper.ValidateValue(nameof(GPUAvg), ref gpuAvg);

        _cpuAvg = cpuAvg;
        _memAvg = memAvg;
        _storAvg = storAvg;
        _netAvg = netAvg;
        _gpuAvg = gpuAvg;
    }
    /// <summary>
    /// Takes PerfMonitor's current system averages.
    /// </summary>
    public void UpdateSystemUsageAverage(double cpuAvg, double memAvg, double storAvg, double netAvg, double gpuAvg)
    {
        // One NaN or infinite argument rejects the whole update.
        ValidateAndSetValues(cpuAvg, memAvg, storAvg, netAvg, gpuAvg);
    }
    public void Reset()
    {
        try
        {
            _cpuAvg = MinValue;
            _memAvg = MinValue;
            _storAvg = MinValue;
            _netAvg = MinValue;
            _gpuAvg = MinValue;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Failed to reset values", ex);
        }
    }
}
/// <summary>
/// Per-app figures: averages, plus running sums built by UpdateMetrics and the number of samples
/// summed.
/// </summary>
public class AppMonitoringData
{
    private double _cpuAvg;
    private double _memAvg;
    private double _storAvg;
    private double _netAvg;
    // record the GPU usage in percentage
    private Dictionary<string, object> _gpuAvg;

    private double _totalCpuUsage;
    private double _totalMemUsage;
    private double _totalStorUsage;
    private ulong _totalNetUsage;
    // record the GPU usage in percentage
    private Dictionary<string, object> _totalGpuUsage;
    private double _totalNetPercentageUsage;
    /// <summary>
    /// Counts UpdateMetrics calls since the last Reset.
    /// </summary>
    private int _samplingCount;
    private const double MinValue = 0.0;
    /// <summary>
    /// Only UpdateMetrics takes this lock; the setters, Reset and ResetNetUsage do not.
    /// </summary>
    readonly object dataLock = new object();

    public double CPUAvg
    {
        get => _cpuAvg;
        set
        {
            ValidationHelper.ValidateValue(nameof(CPUAvg), ref value);
            _cpuAvg = value;
        }
    }
    /// <summary>
    /// Assigning through this setter clamps to 100, though UpdateMetrics adds to the field
    /// directly: ten samples of 50 leave 500 there.
    /// </summary>
    public double TotalCpuUsage
    {
        get => _totalCpuUsage;
        set
        {
            ValidationHelper.ValidateValue(nameof(TotalCpuUsage), ref value);
            _totalCpuUsage = value;
        }
    }
    public double TotalMemUsage
    {
        get => _totalMemUsage;
        set
        {
            ValidationHelper.ValidateValue(nameof(TotalMemUsage), ref value);
            _totalMemUsage = value;
        }
    }
    public double TotalStorUsage
    {
        get => _totalStorUsage;
        set
        {
            ValidationHelper.ValidateValue(nameof(TotalStorUsage), ref value);
            _totalStorUsage = value;
        }
    }
    public ulong TotalNetUsage { get => _totalNetUsage; // network usage can have a maximum value of  18,446,744,073,709,551,615, cannot validate
        set => _totalNetUsage = value;
    }
    public Dictionary<string, object> TotalGpuUsage
    {
        get => _totalGpuUsage;
        set
        {
            // The "GpuSpecificUsage" value is expected to be a List<ValueTuple<string, double>>
            var gpuSpecificUsage = (List<(string Name, double Usage)>)value["GpuSpecificUsage"];
            // A missing "GpuSpecificUsage" key or a value of another type throws before the field
            // changes.
            for (int i = 0; i < gpuSpecificUsage.Count; i++)
            {
                var gpu = gpuSpecificUsage[i];
                // Validate the Usage value of each GpuSpecificUsage item
                // Since ValidateValue takes a ref double, we need to pass the usage value as a ref
                double usageValue = gpu.Usage; // ValidateValue may modify the value, so we need a variable to hold the potentially modified value
                ValidationHelper.ValidateValue($"GpuSpecificUsage[{gpu.Name}]", ref usageValue);
                // The tuple is a copy, so the clamped value must be written back. This changes the
                // caller's own list, which is then stored as is.
                gpuSpecificUsage[i] = (gpu.Name, usageValue);
            }
            _totalGpuUsage = value;
        }
    }
    public double MemAvg
    {
        get => _memAvg;
        set
        {
            ValidationHelper.ValidateValue(nameof(MemAvg), ref value);
            _memAvg = value;
        }
    }
    public double StorAvg
    {
        get => _storAvg;
        set
        {
            ValidationHelper.ValidateValue(nameof(StorAvg), ref value);
            _storAvg = value;
        }
    }
    public double NetAvg
    {
        get => _netAvg;
        set
        {
            ValidationHelper.ValidateValue(nameof(NetAvg), ref value);
            _netAvg = value;
        }
    }
    public Dictionary<string, object> GPUAvg
    { 
        get => _gpuAvg;
        set
        {
            // The "GpuSpecificUsage" value is expected to be a List<ValueTuple<string, double>>
            var gpuSpecificUsage = (List<(string Name, double Usage)>)value["GpuSpecificUsage"];
            // Each card's usage is clamped in place exactly as in TotalGpuUsage, e.g. 130 becomes
            // 100.
            for (int i = 0; i < gpuSpecificUsage.Count; i++)
            {
                var gpu = gpuSpecificUsage[i];
                // Validate the Usage value of each GpuSpecificUsage item
                // Since ValidateValue takes a ref double, we need to pass the usage value as a ref
                double usageValue = gpu.Usage; // ValidateValue may modify the value, so we need a variable to hold the potentially modified value
                ValidationHelper.ValidateValue($"GpuSpecificUsage[{gpu.Name}]", ref usageValue);
                gpuSpecificUsage[i] = (gpu.Name, usageValue);
            }
            _gpuAvg = value;
        }
    }
    public int SamplingCount { 
        get => _samplingCount; 
        set
        {
            // Only the double copy can be clamped; the int is stored unchanged, so counts above
            // 100 are kept.
            double asDouble = value;
            ValidationHelper.ValidateValue(nameof(SamplingCount), ref asDouble);
            _samplingCount = value;
        }
    }
    public double TotalNetPercentageUsage
    {
        // Clamps on assignment, while UpdateMetrics sums samples past 100 in the field.
        get => _totalNetPercentageUsage; set
        {
            ValidationHelper.ValidateValue(nameof(TotalNetPercentageUsage), ref value);
            _totalNetPercentageUsage = value;
        }
    }

    public AppMonitoringData()
    {
        try
        {
            Reset();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Failed to initialize SystemMonitoringData", ex);
        }
    }
    public AppMonitoringData(double cpuAvg, double memAvg, double storAvg, double netAvg, Dictionary<string, object> gpuAvg)
    {
        try
        {
            // The running totals start empty as in the parameterless constructor.
            Reset();
            // The GPU dictionary goes straight to the field, so its cards are not clamped as the
            // GPUAvg setter would.
            ValidateAndSetValues(cpuAvg, memAvg, storAvg, netAvg, gpuAvg);
        }
        catch (ArgumentException ex)
        {
            throw new ArgumentException("Invalid values provided to constructor", ex);
        }
    }
    private void ValidateAndSetValues(double cpuAvg, double memAvg, double storAvg, double netAvg, Dictionary<string, object> gpuAvg)
    {
        ValidationHelper.ValidateValue(nameof(CPUAvg), ref cpuAvg);
        ValidationHelper.ValidateValue(nameof(MemAvg), ref memAvg);
        ValidationHelper.ValidateValue(nameof(StorAvg), ref storAvg);
        ValidationHelper.ValidateValue(nameof(NetAvg), ref netAvg);

        _cpuAvg = cpuAvg;
        _memAvg = memAvg;
        _storAvg = storAvg;
        _netAvg = netAvg;
        _gpuAvg = gpuAvg;
    }
    /// <summary>
    /// Adds one sample to the running totals and counts it. Example: totals CPU 40 and GPU 10,
    /// sample CPU 30 and GPU 5, gives CPU 70, GPU 15 and count one higher.
    /// </summary>
    public void UpdateMetrics(double cpuUsage, double memUsage, double storUsage,double netPercentageUsage,Dictionary<string,object> gpuUsage)
    {
        lock (dataLock)
        {
            // Each sample is held to the 0 to 100 range; the totals are sums and are not.
            ValidationHelper.ValidateValue(nameof(cpuUsage), ref cpuUsage);
            ValidationHelper.ValidateValue(nameof(memUsage), ref memUsage);
            ValidationHelper.ValidateValue(nameof(storUsage), ref storUsage);
            ValidationHelper.ValidateValue(nameof(netPercentageUsage), ref netPercentageUsage);
            _totalCpuUsage += cpuUsage;
            _totalMemUsage += memUsage;
            _totalStorUsage += storUsage;
            _totalNetPercentageUsage += netPercentageUsage;
            // Each sample clears NetAvg and the byte total, while the network percentage total
            // keeps growing.
            ResetNetUsage();

            // update the total gpu usage
            double currentTotalGpuUsage = (double)TotalGpuUsage["TotalGpuUsage"];
            double newGpuUsage = (double)gpuUsage["TotalGpuUsage"];
            TotalGpuUsage["TotalGpuUsage"] = currentTotalGpuUsage + newGpuUsage;

            // Assuming the structure of GpuSpecificUsage is List<(string Name, double Usage)>
            List<(string Name, double Usage)> currentGpuSpecificUsage = (List<(string Name, double Usage)>)TotalGpuUsage["GpuSpecificUsage"];
            List<(string Name, double Usage)> newGpuSpecificUsage = (List<(string Name, double Usage)>)gpuUsage["GpuSpecificUsage"];

            // Per-card usage is neither range-checked nor clamped here. Merge example: totals
            // [(A,10)] and sample [(A,5),(B,3)] give [(A,15),(B,3)]. A name listed twice in one
            // sample adds twice to the first matching entry.
            foreach (var gpu in newGpuSpecificUsage)
            {
                string gpuName = gpu.Name;
                double newUsage = gpu.Usage;

                // Find the matching GPU in the current total usage list and update it
                int index = currentGpuSpecificUsage.FindIndex(x => x.Name == gpuName);
                if (index != -1)
                {
                    // If found, add the new usage to the existing entry
                    var existingEntry = currentGpuSpecificUsage[index];
                    currentGpuSpecificUsage[index] = (existingEntry.Name, existingEntry.Usage + newUsage);
                }
                else
                {
                    // If not found, add the new entry to the list
                    currentGpuSpecificUsage.Add((gpuName, newUsage));
                }
            }


            // Goes through the SamplingCount setter and its check.
            SamplingCount += 1;
        }

    }


    /// <summary>
    /// Zeroes every average and total and puts fresh GPU dictionaries in place, so the count and
    /// sums start over.
    /// </summary>
    public void Reset()
    {
        try
        {
            _cpuAvg = MinValue;
            _memAvg = MinValue;
            _storAvg = MinValue;
            _netAvg = MinValue;

            _totalCpuUsage = MinValue;
            _totalMemUsage = MinValue;
            _totalNetUsage = 0;
            _totalStorUsage = MinValue;
            _totalNetUsage = 0;
            _totalNetPercentageUsage = 0;
            var emptyGpuUsage = new Dictionary<string, object>
            {
                {"TotalGpuUsage", MinValue},
                {"GpuSpecificUsage", new List<(string Name, double Usage)>()}
            };
            // Each field gets its own dictionary and card list, so writes to one do not appear in
            // the other.
            _gpuAvg = new Dictionary<string, object>(emptyGpuUsage);
            _totalGpuUsage = new Dictionary<string, object>(emptyGpuUsage);
            // The dictionary copy copies only references, so without this line both fields would
            // share one card list.
            _totalGpuUsage["GpuSpecificUsage"] = new List<(string Name, double Usage)>();
            _samplingCount = 0;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Failed to reset values", ex);
        }
    }
    /// <summary>
    /// Clears only the network average and byte total, leaving the percentage total as it was.
    /// </summary>
    public void ResetNetUsage() {
        try
        {
            _netAvg = MinValue;
            _totalNetUsage = 0;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Failed to reset values", ex);
        }
    }
}
/// <summary>
/// Shared check used by every setter and constructor in both data classes.
/// </summary>
public static class ValidationHelper
{
    private const double MinValue = 0.0;
    private const double MaxValue = 100.0;

    public static void ValidateValue(string paramName, ref double value)
    {
        // NaN must be caught first: NaN < 0 and NaN > 100 are both false, so it would pass the
        // range test unchanged.
        if (double.IsNaN(value))
        {
            throw new ArgumentException($"{paramName} cannot be NaN");
        }
        // Without this check, positive infinity would be clamped to 100 instead of rejected.
        if (double.IsInfinity(value))
        {
            throw new ArgumentException($"{paramName} cannot be Infinity");
        }
        // Example: 150 becomes Min(100, 150) = 100, then Max(0, 100) = 100. -5 becomes 0, and 42
        // is left as is.
        if (value < MinValue || value > MaxValue)
        {
            value = Math.Max(MinValue, Math.Min(MaxValue, value));
        }

    }
}
