/*
 * Extends profile details with change notification and a change-tracking surface: HasChanges
 * reports pending edits, and ResetChanges and SaveChanges act on them. UpdateProfileDetails takes
 * another profile as its source. Re-declared members keep the base get/set pairs.
 */
using System;
using System.ComponentModel;

namespace Tuner.Settings
{
    public interface IMutableProfileDetails : IProfileDetails, INotifyPropertyChanged
    {
        new string CmdLine { get; set; }
        new int Graphics { get; set; }
        bool HasChanges { get;}
        new STATE HyperT { get; set; }
        new Guid Id { get; set; }
        new bool IsActive { get; set; }
        /// <summary>
        /// IsGlobal has only a getter here and in the base, so no profile can be made global
        /// through either interface.
        /// </summary>
        new bool IsGlobal { get; }
        new STATE NUMA { get; set; }
        new ulong OtherAffinity { get; set; }
        new Guid PowerScheme { get; set; }
        new string ProfileName { get; set; }
        new string StartDir { get; set; }
        new ulong TargetAffinity { get; set; }
        new THREADMODEL ThreadModel { get; set; }
        new THREADPRIORITY ThreadPriority { get; set; }
        new VISMODE VisualMode { get; set; }
        new int Visuals { get; set; }

        void ResetChanges();
        void SaveChanges();
        void UpdateProfileDetails(IProfileDetails pd);
    }
}
