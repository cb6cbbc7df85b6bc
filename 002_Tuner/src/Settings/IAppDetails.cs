/*
 * Describes a read-only view of one application's settings: identity, install and launch paths,
 * registry keys, optimization flags and its profiles. Profiles come as a collection or singly by
 * name or Guid, and both single lookups may return null. IMutableAppDetails builds on this with
 * setters and change notification.
 */
using System;
using Tuner.Properties;
using System.Collections.ObjectModel;

namespace Tuner.Settings
{
    public interface IAppDetails
    {
        IProfileDetails? ActiveProfile { get; }
        bool AffinityOptimized { get; set; }
        AppRequirements AppReqs { get; }
        bool CanUpdateLaunchPath { get; }
        string ExeFilename { get; }
        string FullName { get; }
        Guid Id { get; }
        System.Windows.Media.Imaging.BitmapSource? Image { get; }
        string ImageName { get; }
        string InstallFolder { get; }
        bool IsDisabled { get; }
        bool IsInstalled { get; }
        string LaunchPath { get; }
        string MinPathComp { get; }
        string Name { get; }
        bool Optimized { get; set; }
        ObservableCollection<IProfileDetails> GetProfiles();
        string RegKeyName { get; }
        string RegKeyPath { get; }
        string RegKeyPathOld { get; }
        string RegPathAdd { get; }
        string Version { get; }
        /// <summary>
        /// returnPartial defaults to false, so callers that pass nothing get the full form.
        /// </summary>
        string GetLaunchPath(bool returnPartial = false);
        int GetPriority();
        IProfileDetails? GetProfile(string name);
        IProfileDetails? GetProfileDetails(Guid id);
        /// <summary>
        /// Profile names are checked for uniqueness here, so callers can test a new name before
        /// adding a profile.
        /// </summary>
        bool IsProfileNameUnique(string name);
    }
}
