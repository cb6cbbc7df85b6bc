/*
 * Wraps a process for Plan, reading its processor group and affinity mask once through Kernel32
 * when built and recording its priority class at the first change, so the process can be moved
 * between masks and priorities and later given back what it had. IsOpen is false when either read
 * fails.
 */
using System;
using System.Diagnostics;

namespace LPTCPP
{
    /// <summary>
    /// A process in a processor group, with the affinity and priority it had when it was found, so
    /// that they can be given back.
    /// </summary>
    internal class GroupProcess
    {
        private readonly Process _process;
        private readonly bool _open;
        private readonly int _group;
        private readonly ulong _foundAffinity;
        private ProcessPriorityClass? _foundPriority;
        private bool _affinitySet;

        public ulong TargetAffinity { get; set; }
        public ulong OtherAffinity { get; set; }
        public ProcessPriorityClass TargetPriority { get; set; }

        public int Id => _process.Id;

        public GroupProcess(Process process)
        {
            _process = process;
            // The && skips the affinity read when the group read fails, leaving _foundAffinity at
            // 0.
            _open = Kernel32.GetProcessGroup(process.Id, out _group) && Kernel32.GetProcessAffinity(process.Id, out _foundAffinity);
        }

        public bool IsOpen() => _open;

        public int GetGroup() => _group;

        public void SetAffinity(ulong mask)
        {
            if (Kernel32.SetProcessAffinity(Id, mask)) _affinitySet = true;
        }

        public void SetPriority(ProcessPriorityClass priority)
        {
            try
            {
                // Only the first change records the priority, so repeated changes still give back
                // the one found, not one set in between.
                if (_foundPriority == null) _foundPriority = _process.PriorityClass;
                _process.PriorityClass = priority;
            }
            catch (Exception)
            {
                // The process has ended or may not be changed.
            }
        }

        public void RestoreAffinity()
        {
            // Nothing is written unless a set succeeded, and the flag clears only on a successful
            // restore, so a failed restore is tried again on the next call.
            if (_affinitySet && Kernel32.SetProcessAffinity(Id, _foundAffinity)) _affinitySet = false;
        }

        public void RestorePriority()
        {
            try
            {
                if (_foundPriority != null) _process.PriorityClass = _foundPriority.Value;
                // Reached only when the write did not throw, so the next SetPriority records
                // afresh; a throwing write keeps the recorded value for another try.
                _foundPriority = null;
            }
            catch (Exception)
            {
            }
        }
    }
}
