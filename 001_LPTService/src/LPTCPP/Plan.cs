using System.Collections.Generic;
using System.Linq;

namespace LPTCPP
{
    /// <summary>
    /// The plan of one processor group: the active target gets its target mask and priority, the other
    /// tracked processes of the group get the target's other mask.
    /// </summary>
    internal class Plan
    {
        private readonly Dictionary<int, GroupProcess> _processes = new Dictionary<int, GroupProcess>();
        private readonly object _lock = new object();

        public GroupProcess ActiveTarget { get; set; }

        public void AddProcess(GroupProcess process)
        {
            lock (_lock)
            {
                if (!_processes.ContainsKey(process.Id)) _processes[process.Id] = process;
            }
        }

        public void ApplyPlan(HashSet<int> livePids, bool affinity, bool priority)
        {
            lock (_lock)
            {
                foreach (var pid in _processes.Keys.Where(pid => !livePids.Contains(pid)).ToList())
                    _processes.Remove(pid);
                var target = ActiveTarget;
                if (target == null) return;
                if (!livePids.Contains(target.Id))
                {
                    // With the target gone, the group gets back the affinity it had.
                    RestoreGroupAffinity();
                    return;
                }
                AddProcess(target);

                // The tracked process holds what was found; the target holds what is wanted.
                foreach (var p in _processes.Values)
                {
                    var isTarget = p.Id == target.Id;
                    if (affinity) p.SetAffinity(isTarget ? target.TargetAffinity : target.OtherAffinity);
                    else p.RestoreAffinity();
                    if (priority && isTarget) p.SetPriority(target.TargetPriority);
                    else p.RestorePriority();
                }
            }
        }

        public void RestoreGroupAffinity()
        {
            lock (_lock)
            {
                ActiveTarget = null;
                foreach (var p in _processes.Values)
                {
                    p.RestoreAffinity();
                    p.RestorePriority();
                }
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                RestoreGroupAffinity();
                _processes.Clear();
            }
        }
    }
}
