/*
 * Extends the read-only application view with writable properties and change notification. It
 * re-declares members with new, so a caller holding this interface gets setters while an
 * IAppDetails reference still sees getters only. Profiles are exposed in mutable form and can be
 * added, removed, fetched by Guid or made active, and UpdateAppDetails takes another IAppDetails
 * as its source.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System;

namespace Tuner.Settings
{
    public interface IMutableAppDetails : IAppDetails, INotifyPropertyChanged
    {
        IMutableProfileDetails? MutableActiveProfile { get; set; }
        new AppRequirements AppReqs { get; set; }
        new bool CanUpdateLaunchPath { get; set; }
        new string ExeFilename { get; set; }
        /// <summary>
        /// Re-declared but still getter-only, so FullName cannot be set through this interface
        /// either.
        /// </summary>
        new string FullName { get; }
        new Guid Id { get; set; }
        new string ImageName { get; set; }
        new bool IsDisabled { get; set; }
        new bool IsInstalled { get; set; }
        new string LaunchPath { get; set; }
        new string MinPathComp { get; set; }
        new string Name { get; set; }
        ObservableCollection<IMutableProfileDetails> GetMutableProfiles();
        new string RegKeyName { get; set; }
        new string RegKeyPath { get; set; }
        new string RegKeyPathOld { get; set; }
        new string RegPathAdd { get; set; }
        new string Version { get; set; }

        /// <summary>
        /// Takes the read-only profile type, while MutableActiveProfile hands back the mutable one.
        /// </summary>
        void SetActiveProfile(IProfileDetails newAct);
        void SetPriority(int val);
        /// <summary>
        /// Returns a bool, so callers learn whether the removal took effect.
        /// </summary>
        bool RemoveProfile(IProfileDetails profile);
        void UpdateAppDetails(IAppDetails from);
        void AddProfile(IMutableProfileDetails profile);
        IMutableProfileDetails? GetMutableProfileDetails(Guid id);
    }
}
