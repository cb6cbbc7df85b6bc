/*
 * Holds per-processor-group affinity and priority plans that drive the LPT service. SystemPlan
 * owns one GroupPlan per group id and guards them with a lock, and routes each process to the plan
 * for its group. Each Apply call passes the set of exited pids down, so every group drops them,
 * picks one process and sends its masks and priority to the service. A group left with no process
 * that has an active profile restores its affinity and stays idle until a process is added.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Tuner.Settings;

namespace Tuner.Optimization;

/// <summary>
/// Pairs a monitored process with the settings used to optimize it.
/// </summary>
internal class Ticket
{
    public MonitoredProcess Process;
    public IAppDetails Settings;
}

internal abstract class Plan
{
}

internal class GroupPlan : Plan
{
    private readonly ulong _mask;
    private readonly int _id;
    private readonly List<Ticket> _optimizable = new();
    private readonly PlanMasks _performanceMasks;
    private readonly PlanMasks _backgroundMasks;
    /// <summary>
    /// The process currently optimized; when it is null, Apply promotes the first optimizable
    /// ticket.
    /// </summary>
    private Ticket _required;
    /// <summary>
    /// Set once the group has been restored; Apply then returns early until a process is added.
    /// </summary>
    private bool _stopped;

    internal GroupPlan(ProcessorGroup group)
    {
        _mask = group.Mask;
        var max = group.Cores.Count;
        _id = group.Id;
        _performanceMasks.TargetMask = _mask;
        // Keeps the low max bits, then clears the lowest max/4. Example: 8 cores gives 0xFF &
        // ...FFFC = 0xFC, which is cores 2 to 7. The performance pair targets the whole group and
        // sends the other mask to this value; the background pair swaps the two.
        var mask = (ulong.MaxValue >> (64 - max)) & (ulong.MaxValue << (max / 4));
        _performanceMasks.OtherMask = mask;
        _backgroundMasks.TargetMask = mask;
        _backgroundMasks.OtherMask = _mask;
    }

    public bool AddRequiredOptimizedApp(MonitoredProcess proc, IAppDetails details)
    {
        // Re-adding the process already required returns false and changes nothing. Otherwise the
        // previous app loses its AffinityOptimized flag before it is replaced.
        if (_required != null)
            if (_required.Process.Pid == proc.Pid)
                return false;

        var ticket = new Ticket { Process = proc, Settings = details };
        if (_required != null) _required.Settings.AffinityOptimized = false;

        _required = ticket;
        _stopped = false;
        return true;
    }

    public void AddOptimizableProcess(MonitoredProcess process, AppDetails details)
    {
        var ticket = new Ticket { Process = process, Settings = details };
        _optimizable.Add(ticket);
        _stopped = false;
    }

    public MonitoredProcess GetOptimizedProcess()
    {
        return _required?.Process;
    }

    public void Apply(HashSet<int> deadPids, bool DoAffinity)
    {
        if (_stopped) return;

        if (deadPids.Count > 0)
        {
            // Exited processes are dropped before a process is chosen, so a pid in deadPids is not
            // sent to the service.
            _optimizable.RemoveAll(item => deadPids.Contains(item.Process.Pid));
            if (_required != null)
            {
                if (deadPids.Contains(_required.Process.Pid))
                {
                    _required.Settings.AffinityOptimized = false;
                    _required = null;
                }
            }
        }

        // The promoted ticket also stays in _optimizable, so it leaves that list only through
        // deadPids or Stop.
        if (_required == null && _optimizable.Count > 0) _required = _optimizable[0];

        if (_required?.Settings?.ActiveProfile != null)
        {
            var targetMask = 0uL;
            var otherMask = 0uL;

            // With affinity off, the service is not called and AffinityOptimized is set false. A
            // ThreadModel outside the four cases leaves both masks at 0.
            if (DoAffinity)
            {
                switch (_required.Settings.ActiveProfile.ThreadModel)
                {
                    case THREADMODEL.Single:
                        targetMask = _performanceMasks.TargetMask;
                        otherMask = _performanceMasks.OtherMask;
                        break;
                    case THREADMODEL.Multi:
                        targetMask = _backgroundMasks.TargetMask;
                        otherMask = _backgroundMasks.OtherMask;
                        break;
                    case THREADMODEL.Default:
                        targetMask = _mask;
                        otherMask = _mask;
                        break;
                    case THREADMODEL.Custom:
                        targetMask = _required.Settings.ActiveProfile.TargetAffinity;
                        otherMask = _required.Settings.ActiveProfile.OtherAffinity;
                        break;
                }

                var lptService = Optimizer.GetInstance().GetLPTService();
                lptService?.OptimizeApplication(_required.Process.Group, _required.Process.Pid, targetMask, otherMask,
                    PriorityLevel(_required.Settings.ActiveProfile.ThreadPriority));
            }

            _required.Settings.AffinityOptimized = DoAffinity;
        }
        else
        {
            var lptService = Optimizer.GetInstance().GetLPTService();
            lptService?.RestoreGroupAffinity(_id);
            // With no usable profile, the group's affinity is restored and later Apply calls
            // return early until AddRequiredOptimizedApp or AddOptimizableProcess clears _stopped.
            _stopped = true;
        }
    }

    /// <summary>
    /// The service's priority level for a profile's priority: 1 Idle, 2 BelowNormal, 3 Normal,
    /// 4 AboveNormal, 5 High, 6 RealTime.
    /// </summary>
    internal static int PriorityLevel(THREADPRIORITY priority)
    {
        switch (priority)
        {
            case THREADPRIORITY.Idle:
                return 1;
            case THREADPRIORITY.BelowNormal:
                return 2;
            case THREADPRIORITY.AboveNormal:
                return 4;
            case THREADPRIORITY.Higher:
                return 5;
            case THREADPRIORITY.Normal:
            // Default and any unlisted value share level 3 with Normal.
            case THREADPRIORITY.Default:
            default:
                return 3;
        }
    }

    public void Stop()
    {
        _stopped = true;
        // Clears the applied flag and every queued ticket before restoring, so a later Apply
        // starts from an empty plan.
        if (_required != null) _required.Settings.AffinityOptimized = false;

        _required = null;
        _optimizable.Clear();
        var lptService = Optimizer.GetInstance().GetLPTService();
        lptService?.RestoreGroupAffinity(_id);
    }
}

internal class SystemPlan
{
    private bool _doAffinity;
    private bool _doPriority;
    private readonly Dictionary<int, GroupPlan> _groupPlans = new();
    private readonly object _planLock = new();

    public SystemPlan()
    {
        _doAffinity = ManagedSettings.Instance.AffinityOptimization;
        _doPriority = ManagedSettings.Instance.PriorityOptimization;
        SetDoAffinity(_doAffinity);
        SetDoPriority(_doPriority);
    }

    internal void AddGroupPlan(int group, GroupPlan plan)
    {
        lock (_planLock)
        {
            _groupPlans[group] = plan;
        }
    }

    public bool AddRequiredOptimizedProcess(MonitoredProcess proc, IAppDetails appSettings)
    {
        lock (_planLock)
        {
            // A process whose group has no registered plan throws instead of being skipped.
            if (_groupPlans.ContainsKey(proc.Group)) return _groupPlans[proc.Group].AddRequiredOptimizedApp(proc, appSettings);

            throw new Exception("No group corresponded to process group.");
        }
    }

    public void AddOptimizableProcess(MonitoredProcess process, AppDetails appSettings)
    {
        var group = process.Group;
        lock (_planLock)
        {
            if (_groupPlans.ContainsKey(group))
            {
                _groupPlans[group].AddOptimizableProcess(process, appSettings);
            }
            else
            {
                throw new Exception("No group corresponded to process group.");
            }
        }
    }

    public void Apply(HashSet<int> deadPids)
    {
        lock (_planLock)
        {
            foreach (var group in _groupPlans.Values)
            {
                // Every group gets the same deadPids set and the current affinity switch.
                group.Apply(deadPids, _doAffinity);
            }
        }
    }

    public void SetDoAffinity(bool value)
    {
        // The service is told only when the value changes, so repeated calls with the same value
        // do nothing.
        if (_doAffinity != value)
        {
            _doAffinity = value;
            var lptService = Optimizer.GetInstance().GetLPTService();
            if (lptService != null) lptService.SetAffinityEnabled(_doAffinity);
        }
    }

    public void SetDoPriority(bool value)
    {
        if (_doPriority != value)
        {
            _doPriority = value;
            var lptService = Optimizer.GetInstance().GetLPTService();
            if (lptService != null) lptService.SetPriorityEnabled(value);
        }
    }

    public void Stop()
    {
        lock (_planLock)
        {
            foreach (var group in _groupPlans.Values) group.Stop();
        }
    }

    public MonitoredProcess GetProcessForForeground()
    {
        MonitoredProcess optimized = null;
        lock (_planLock)
        {
            foreach (var group in _groupPlans.Values)
            {
                // Keeps the earliest-started optimized process across groups. A null result never
                // replaces one already found, and on equal start times the one seen first wins.
                if (optimized == null)
                {
                    optimized = group.GetOptimizedProcess();
                }
                else
                {
                    var proc = group.GetOptimizedProcess();
                    if (proc != null && proc.GetStartTime().CompareTo(optimized.GetStartTime()) < 0) optimized = proc;
                }
            }
        }

        return optimized;
    }
}
