/*
 * Declares the settings one profile carries: command line, start directory, power scheme Guid,
 * thread model and priority, visual and graphics values, hyper-threading and NUMA states, and two
 * affinity masks.
 */
using System;

namespace Tuner.Settings
{
    public interface IProfileDetails
    {
        string CmdLine { get; set; }
        int Graphics { get; set; }
        STATE HyperT { get; set; }
        Guid Id { get; set; }
        bool IsActive { get; set; }
        bool IsGlobal { get; }
        STATE NUMA { get; set; }
        ulong OtherAffinity { get; set; }
        Guid PowerScheme { get; set; }
        string ProfileName { get; set; }
        string StartDir { get; set; }
        /// <summary>
        /// TargetAffinity and OtherAffinity are 64-bit masks, the same width as the PlanMasks
        /// fields.
        /// </summary>
        ulong TargetAffinity { get; set; }
        THREADMODEL ThreadModel { get; set; }
        THREADPRIORITY ThreadPriority { get; set; }
        VISMODE VisualMode { get; set; }
        int Visuals { get; set; }
    }
}
