/*
 * Runs a single shared background worker that repeatedly lists the running processes, hands each
 * one to the plan for its processor group, and has every plan apply affinity and priority. The
 * constructor reads the processor topology once and builds the per-group plans. Start creates the
 * thread, and the flag setters, OptimizeApplication and RestoreGroupAffinity signal an
 * AutoResetEvent so the loop runs at once rather than waiting out its 20-second timeout. Stop sets
 * the flag, wakes the thread and joins it, and the thread stops every plan before it exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading;
using LPTCPP;

namespace LPTService
{
    internal class ProcessOptimizer
    {
        /// <summary>
        /// This field is null until Start runs, which is why the property setters use a
        /// null-conditional Set.
        /// </summary>
        private AutoResetEvent _wake;
        private Thread _thread;
        public int ProcessorCount;
        public int ProcessorGroupCount;
        public int CPUCount;
        public List<GroupInfo> ProcGroups;
        /// <summary>
        /// The dictionary is keyed by processor group number and filled only in the constructor.
        /// Every lookup checks ContainsKey first, so a group without a plan is ignored.
        /// </summary>
        private readonly Dictionary<int, Plan> _plan;
        private bool _priority;
        private bool _affinity;
        public BIOSSettings BIOS { get; }
        public bool PriorityEnabled
        {
            get => _priority;
            set
            {
                // The thread is woken only when the value actually changes. Assigning the current
                // value does nothing.
                if (_priority != value)
                {
                    _priority = value;
                    _wake?.Set();
                }
            }
        }

        public bool AffinityEnabled
        {
            get => _affinity;
            set
            {
                if (_affinity != value)
                {
                    _affinity = value;
                    _wake?.Set();
                }
            }
        }



        public static ProcessOptimizer GetInstance() => _instance;

        /// <summary>
        /// The flag starts as true so that the first call to Start passes its guard. It is also the
        /// worker loop's exit condition.
        /// </summary>
        private bool _stopped = true;

        private ProcessOptimizer()
        {
            BIOS = new BIOSSettings("LPT Service");
            var p = new Processors();
            ProcGroups = p.GetGroups();
            ProcessorCount = p.GetLogicalCoreCount();
            ProcessorGroupCount = p.GetGroups().Count;
            CPUCount = p.GetCPUCount();
            _plan = PlanBuilder.CreatePlan(p);

        }

        public void Start()
        {
            if (_stopped)
            {
                _stopped = false;
                // The event starts in the signalled state, so the first WaitOne returns at once
                // and the first scan runs as soon as the thread starts.
                _wake = new AutoResetEvent(true);
                _thread = new Thread(ThreadProc);
                _thread.Start(this);
            }
        }
        public void Stop()
        {
            if (!_stopped)
            {
                // The flag is set before the wake so the thread sees it after its current pass.
                // Join waits until every plan has been stopped.
                _stopped = true;
                _wake.Set();
                _thread.Join();
            }
        }

        /// <summary>
        /// A plevel of 4 gives AboveNormal. Any value outside 1 to 6, such as 0, 7 or a negative
        /// number, returns defaultValue.
        /// </summary>
        private ProcessPriorityClass GetPriorityClass(int plevel, ProcessPriorityClass defaultValue)
        {
            switch (plevel)
            {
                case 1:
                    return ProcessPriorityClass.Idle;
                case 2:
                    return ProcessPriorityClass.BelowNormal;
                case 3:
                    return ProcessPriorityClass.Normal;
                case 4:
                    return ProcessPriorityClass.AboveNormal;
                case 5:
                    return ProcessPriorityClass.High;
                case 6:
                    return ProcessPriorityClass.RealTime;
            }
            return defaultValue;
        }


        public void RestoreGroupAffinity(int groupId)
        {
            // This call does nothing unless the worker is running and the group has a plan.
            if (!_stopped)
            {
                if (_plan.ContainsKey(groupId))
                {
                    _plan[groupId].RestoreGroupAffinity();
                    _wake.Set();
                }
            }
        }

        /// <summary>
        /// The method returns true only if the process opens, its group has a plan, and the process
        /// becomes that plan's ActiveTarget. An unknown pid makes GetProcessById throw, and the
        /// catch turns that into false.
        /// </summary>
        public bool OptimizeApplication(int pid, ulong targetAffinity, ulong otherAffinity, int priority)
        {
            try
            {
                var p = Process.GetProcessById(pid);
                if (p != null)
                {
                    var gp = new GroupProcess(p);
                    if (gp.IsOpen())
                    {
                        gp.TargetAffinity = targetAffinity;
                        gp.OtherAffinity = otherAffinity;
                        gp.TargetPriority = GetPriorityClass(priority, ProcessPriorityClass.Normal);
                        var g = gp.GetGroup();
                        if (_plan.ContainsKey(g))
                        {
                            _plan[g].ActiveTarget = gp;
                            if (_stopped)
                            {
                                Start();
                            }
                            else
                            {
                                _wake.Set();
                            }
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        public void SetPriorityEnabled(bool enabled)
        {
            PriorityEnabled = enabled;
        }

        private static void ThreadProc(object inst)
        {
            var work = (ProcessOptimizer)inst;
            // gpsAdded holds the pids already handed to a plan. discarded holds the pids that
            // could not be opened or whose group has no plan. Each set stops a pid from being
            // evaluated again while it is alive.
            var livePids = new HashSet<int>();
            var gpsAdded = new HashSet<int>();
            var discarded = new HashSet<int>();

            while (!work._stopped)
            {
                livePids.Clear();
                //Catch new processes in the system that should be processed by one of the plans.
                work._wake.WaitOne(20000);
                foreach (var p in Process.GetProcesses())
                {
                    livePids.Add(p.Id);
                    if (!gpsAdded.Contains(p.Id) && !discarded.Contains(p.Id))
                    {
                        var gp = new GroupProcess(p);
                        if (gp.IsOpen() && work._plan.ContainsKey(gp.GetGroup()))
                        {
                            work._plan[gp.GetGroup()].AddProcess(gp);
                            gpsAdded.Add(p.Id);
                        }
                        else
                        {
                            discarded.Add(p.Id);
                        }
                    }
                }
                // Intersecting with the live pids drops exited processes, so a pid that is later
                // reused gets evaluated from scratch.
                gpsAdded.IntersectWith(livePids);
                discarded.IntersectWith(livePids);


                //Apply each plan to the tracked processes.
                foreach (var plan in work._plan.Values)
                {
                    // Every plan receives the full tracked set, along with the current flags read
                    // through the shared instance, which is the same object as work.
                    plan.ApplyPlan(gpsAdded, GetInstance().AffinityEnabled, GetInstance().PriorityEnabled);
                }
            }
            // This runs only after the loop exits because Stop has set the flag.
            foreach (var plan in work._plan.Values)
            {
                plan.Stop();
            }
        }
        static readonly ProcessOptimizer _instance = new ProcessOptimizer();
    }
}
