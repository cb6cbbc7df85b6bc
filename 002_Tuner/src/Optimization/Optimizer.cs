using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Tuner.LPTServiceRef;
using Tuner.Settings;

namespace Tuner.Optimization;

/// <summary>
/// Owns the client to LPTService, the affinity plan and the focus monitor. Profiled apps that
/// start or come to the foreground are pinned through the plan, and their profile's visual,
/// power and graphics settings are applied.
/// </summary>
internal class Optimizer : IFocusListener, IRespondToPolicy
{
    private const int PassPeriodMs = 5000;

    private static Optimizer _instance;
    private static readonly object _instanceLock = new();

    private readonly Func<ILPTFunctions> _newClient;
    private readonly object _clientLock = new();
    private ILPTFunctions _client;

    private readonly SystemPlan _plan;
    private readonly FocusMonitor _focusMonitor = new();
    private readonly Timer _passTimer;
    private readonly IOptimization[] _optimizations;
    // Processes of profiled apps handed to the plan, by pid; all plan work is under _passLock.
    private readonly Dictionary<int, Ticket> _tracked = new();
    private readonly object _passLock = new();
    private int _appliedPid;

    /// <summary>
    /// True when the service couldn't be reached at start; the optimizer then does nothing.
    /// </summary>
    public bool ServiceFailure { get; }

    public static Optimizer GetInstance()
    {
        lock (_instanceLock)
        {
            return _instance ??= new Optimizer(NewClient);
        }
    }

    internal Optimizer(Func<ILPTFunctions> newClient)
    {
        _newClient = newClient;
        _focusMonitor.Listener = this;
        _passTimer = new Timer(_ => Pass());
        _optimizations = new IOptimization[] { new VisualEffectsSettings(), GFXSettings.GetInstance().GetOptimization() };
        try
        {
            var client = GetLPTService();
            ServiceFailure = !client.ServiceAvailable();
            if (ServiceFailure) return;

            _plan = PlanBuilder.MakePlan(new Processors(client));
            // SystemPlan keeps the switches without sending them; the service learns them here.
            client.SetAffinityEnabled(ManagedSettings.Instance.AffinityOptimization);
            client.SetPriorityEnabled(ManagedSettings.Instance.PriorityOptimization);
        }
        catch (Exception e)
        {
            Log.Instance.Error("Unable to contact LPT Service.", e);
            ServiceFailure = true;
        }
    }

    private static ILPTFunctions NewClient()
    {
        return new LPTFunctionsClient(new BasicHttpBinding(),
            new EndpointAddress(Properties.Settings.Default.LPTServiceAddress));
    }

    public ILPTFunctions GetLPTService()
    {
        lock (_clientLock)
        {
            // A faulted channel can't be used again: it is aborted and a new client made.
            if (_client is ICommunicationObject channel && channel.State == CommunicationState.Faulted)
            {
                channel.Abort();
                _client = null;
            }

            return _client ??= _newClient();
        }
    }

    /// <summary>
    /// Profiled apps by the name of the process their executable runs as.
    /// </summary>
    internal static Dictionary<string, IAppDetails> AppsByProcessName()
    {
        var apps = new Dictionary<string, IAppDetails>(StringComparer.OrdinalIgnoreCase);
        foreach (var app in LocalProfiles.Instance.AppListSnapshot())
        {
            var path = app.GetLaunchPath(true) ?? "";
            apps.TryAdd(Path.GetFileNameWithoutExtension(path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1)), app);
        }

        return apps;
    }

    public void policyChanged()
    {
        UpdateSettings();
    }

    /// <summary>
    /// Applies the option switches: the master switch, affinity, priority, foreground, and the
    /// global visual, power and graphics settings.
    /// </summary>
    public void UpdateSettings()
    {
        if (ServiceFailure) return;

        var settings = ManagedSettings.Instance;
        var active = settings.ActiveOptimization;
        try
        {
            _plan.SetDoAffinity(active && settings.AffinityOptimization);
            _plan.SetDoPriority(active && settings.PriorityOptimization);
        }
        catch (Exception e)
        {
            Log.Instance.Error("Unable to send the optimization switches to LPT Service.", e);
        }

        if (active && settings.OptimizeForeground)
            _focusMonitor.Start();
        else
            _focusMonitor.Stop();

        if (!active)
        {
            _passTimer.Change(Timeout.Infinite, Timeout.Infinite);
            StopPlan();
            return;
        }

        foreach (var optimization in _optimizations)
        {
            try
            {
                optimization.ApplyGlobalSettings();
            }
            catch (Exception e)
            {
                Log.Instance.Error("Error applying the global settings.", e);
            }
        }

        ApplyPowerScheme(LocalProfiles.Instance.GlobalSettings);

        _passTimer.Change(0, PassPeriodMs);
    }

    /// <summary>
    /// With the BIOS switch on, the profile's Hyper-Threading and NUMA values other than Default go
    /// to the service. True when the service then says a restart is needed.
    /// </summary>
    public bool ApplyBIOSSettings(IProfileDetails profile)
    {
        if (ServiceFailure || !ManagedSettings.Instance.BIOSOptimization) return false;

        try
        {
            var client = GetLPTService();
            if (profile.HyperT != STATE.Default) client.SetHT(profile.HyperT == STATE.On);
            if (profile.NUMA != STATE.Default) client.SetNUMA(profile.NUMA == STATE.On);
            return client.IsRebootNeeded();
        }
        catch (Exception e)
        {
            Log.Instance.Error("Unable to send the BIOS settings to LPT Service.", e);
            return false;
        }
    }

    public void ActiveProcessChanged(Process newfocus)
    {
        if (newfocus == null || ServiceFailure) return;

        if (AppsByProcessName().TryGetValue(newfocus.ProcessName, out var found) && found is AppDetails app && !app.IsDisabled)
        {
            lock (_passLock)
            {
                try
                {
                    var ticket = Track(newfocus, app);
                    if (_plan.AddRequiredOptimizedProcess(ticket.Process, app))
                    {
                        _plan.Apply(new HashSet<int>());
                        ApplyProfile(ticket);
                    }
                }
                catch (Exception e)
                {
                    Log.Instance.Error("Error optimizing the foreground application.", e);
                }
            }
        }
    }

    /// <summary>
    /// One pass: running processes of profiled apps join the plan, ended ones leave it, and the
    /// plan is applied. Without foreground tracking, the plan's earliest started process gets its
    /// profile applied.
    /// </summary>
    internal void Pass()
    {
        lock (_passLock)
        {
            try
            {
                var apps = AppsByProcessName();
                var live = new HashSet<int>();
                foreach (var process in Process.GetProcesses())
                {
                    live.Add(process.Id);
                    if (apps.TryGetValue(process.ProcessName, out var found) && found is AppDetails app && !app.IsDisabled)
                        Track(process, app);
                }

                var dead = new HashSet<int>(_tracked.Keys.Where(pid => !live.Contains(pid)));
                foreach (var pid in dead) _tracked.Remove(pid);
                _plan.Apply(dead);

                var foreground = _plan.GetProcessForForeground();
                if (!ManagedSettings.Instance.OptimizeForeground && foreground != null && foreground.Pid != _appliedPid
                    && _tracked.TryGetValue(foreground.Pid, out var ticket))
                    ApplyProfile(ticket);
            }
            catch (Exception e)
            {
                Log.Instance.Error("Error applying the optimization plan.", e);
            }
        }
    }

    private Ticket Track(Process process, AppDetails app)
    {
        if (!_tracked.TryGetValue(process.Id, out var ticket))
        {
            ticket = new Ticket { Process = new MonitoredProcess(process, true), Settings = app };
            _tracked[process.Id] = ticket;
            _plan.AddOptimizableProcess(ticket.Process, app);
        }

        return ticket;
    }

    private void ApplyProfile(Ticket ticket)
    {
        _appliedPid = ticket.Process.Pid;
        foreach (var optimization in _optimizations)
        {
            try
            {
                optimization.Apply((AppDetails)ticket.Settings, ticket.Process);
            }
            catch (Exception e)
            {
                Log.Instance.Error("Error applying the profile of " + ticket.Settings.Name + ".", e);
            }
        }

        if (!ticket.Settings.IsDisabled) ApplyPowerScheme(ticket.Settings.ActiveProfile);
    }

    /// <summary>
    /// The power part of a profile, beside the IOptimization parts: its plan becomes the active one.
    /// </summary>
    private static void ApplyPowerScheme(IProfileDetails profile)
    {
        if (ManagedSettings.Instance.PowerOptimization && profile != null && profile.PowerScheme != Guid.Empty)
            PowerSettings.Instance.SetActivePowerSchemeGuid(profile.PowerScheme);
    }

    private void StopPlan()
    {
        lock (_passLock)
        {
            try
            {
                _plan.Stop();
            }
            catch (Exception e)
            {
                Log.Instance.Error("Unable to restore the processes' affinity.", e);
            }

            _tracked.Clear();
            _appliedPid = 0;
        }
    }

    /// <summary>
    /// Stops the focus monitor and the plan, and closes the client.
    /// </summary>
    public void Stop()
    {
        _focusMonitor.Stop();
        _passTimer.Change(Timeout.Infinite, Timeout.Infinite);
        if (!ServiceFailure) StopPlan();

        lock (_clientLock)
        {
            if (_client is ICommunicationObject channel)
            {
                try
                {
                    channel.Close();
                }
                catch (Exception)
                {
                    channel.Abort();
                }
            }

            _client = null;
        }
    }
}
