/*
 * Describes one application, stored as XML under short element names together with its profiles,
 * and finds where the application's executable is on disk. GetLaunchPath relies on GetFinalPath,
 * which takes an explicit LaunchPath, then a path cached by an earlier lookup, then a walk of
 * RegKeyPath. That walk splits the path with SplitKeys, opens each segment with OpenSubKey (which
 * may choose a subkey by regex) and falls back to RegKeyPathOld when a segment is missing. Image,
 * IsInstalled and InstallFolder are all derived from that path. UpdateAppDetails merges another
 * instance's fields and profiles into this one, and SetActiveProfile marks one profile active and
 * clears the rest.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows;
using System.IO;
using System.Xml.Serialization;
using System.Drawing;
using Tuner.Settings;
using System.ComponentModel;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;

namespace Tuner
{
    [Serializable()]
    public class AppDetails : INotifyPropertyChanged, IAppDetails
    {
        /// <summary>
        /// Caches the path found by the registry walk. It is set only when RegPathAdd or
        /// ExeFilename is present, and once set, GetFinalPath returns it without reading the
        /// registry again.
        /// </summary>
        private string _altPath = null;
        /// <summary>
        /// Reached only through GetPriority and SetPriority, so it is neither serialized nor
        /// reported through PropertyChanged.
        /// </summary>
        private int _priority = 0;
        private bool _isDisabled = false;
        private bool _canUpdate = false;
        private bool _affinityOptimized = false;

        [XmlIgnore]
        public string FullName
        {
            // A null Version is treated as empty by concatenation, which leaves a trailing space.
            get { return Name + " " + Version; }
        }

        [XmlIgnore]
        public BitmapSource Image
        {
            // Computed on every read and touches the file system. It tries a 256x256 icon from
            // IconLib first, then the shell's associated icon, and returns null when the
            // executable does not exist. Each Icon is disposed when its using block ends.
            get
            {
                if (IsInstalled)
                {
                    // Resolves the launch path again after IsInstalled has already resolved it
                    // once.
                    string exe = GetLaunchPath();
                    using (Icon icon = IconLib.getIcon(exe, 0, 256, 256))
                    {
                        if (icon != null)
                            return Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    }
                    using (Icon icon = Icon.ExtractAssociatedIcon(exe))
                    {
                        if (icon != null)
                            return Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    }
                }
                return null;
            }
        }
        [XmlIgnore]
        public bool IsInstalled
        {
            // File.Exists returns false for a null path, so an unresolved launch path reads as not
            // installed.
            get { return File.Exists(GetLaunchPath()); }
            // The setter ignores its value and only raises a notification, which makes bindings
            // re-run the file check.
            set { OnPropertyChanged("IsInstalled"); }
        }
        /// <summary>
        /// Reading can change state, because GetActiveProfile activates the first profile when none
        /// is active. The setter compares by reference, so assigning the current active profile
        /// raises nothing.
        /// </summary>
        [XmlIgnore]
        public IProfileDetails ActiveProfile
        { get => GetActiveProfile(); set { if (value != GetActiveProfile()) { SetActiveProfile(value); OnPropertyChanged("ActiveProfile"); } } }

        /// <summary>
        /// Without XmlArray, each profile is written as a repeated Profile element directly under
        /// the application element, with no wrapping list element.
        /// </summary>
        [XmlElement("Profile")]
        public ObservableCollection<ProfileDetails> Profiles { get; set; }

        [XmlElement("Id")]
        public Guid Id { get; set; }
        [XmlElement("N")]
        public string Name { get; set; }

        [XmlElement("IN")]
        public string ImageName { get; set; }

        [XmlElement("V")]
        public string Version { get; set; }

        /// <summary>
        /// Backslash-separated path whose first segment names a hive. Later segments may be ${...}
        /// patterns, handled by SplitKeys and OpenSubKey.
        /// </summary>
        [XmlElement("RKP")]
        public string RegKeyPath { get; set; }

        /// <summary>
        /// Fallback path, walked by GetAlternateRegKeyPath when a segment of RegKeyPath cannot be
        /// opened.
        /// </summary>
        [XmlElement("RKPG")]
        public string RegKeyPathOld { get; set; }

        [XmlElement("RKN")]
        public string RegKeyName { get; set; }

        [XmlElement("RPA")]
        public string RegPathAdd { get; set; }

        [XmlElement("LP")]
        public string LaunchPath { get; set; }

        [XmlElement("MP")]
        public string MinPathComp { get; set; }

        /// <summary>
        /// Either a plain file name appended to the registry folder, or a ${regex} matched against
        /// that folder's files in GetProcessedExePath.
        /// </summary>
        [XmlElement("EF")]
        public string ExeFilename { get; set; }

        [XmlElement("CU")]
        public bool CanUpdateLaunchPath { get => _canUpdate; set { if (value != _canUpdate) { _canUpdate = value; OnPropertyChanged("CanUpdateLaunchPath"); } } }

        [XmlElement("ID")]
        public bool IsDisabled { get => _isDisabled; set { if (value != _isDisabled) { _isDisabled = value; OnPropertyChanged("IsDisabled"); } } }

        [XmlElement("AQ")]
        public AppRequirements AppReqs { get; set; }

        public int GetPriority()
        {
            return _priority;
        }

        public void SetPriority(int val)
        {
            _priority = val;
        }

        /// <summary>
        /// Linear search that returns the first profile with this Id, or null.
        /// </summary>
        public IProfileDetails GetProfileDetails(Guid id)
        {
            foreach (ProfileDetails pd in Profiles)
            {
                if (pd.Id == id)
                {
                    return pd;
                }
            }
            return null;
        }

        /// <summary>
        /// Overwrites every scalar field from ad and then merges profiles. _altPath is left as it
        /// is, so a path cached earlier is still returned by GetFinalPath ahead of the new registry
        /// settings whenever LaunchPath is empty. Local profiles that do not appear in ad are kept.
        /// </summary>
        public void UpdateAppDetails(IAppDetails ad)
        {
            Id = ad.Id;
            Name = ad.Name;
            ImageName = ad.ImageName;
            Version = ad.Version;
            RegKeyPath = ad.RegKeyPath;
            RegKeyPathOld = ad.RegKeyPathOld;
            RegKeyName = ad.RegKeyName;
            RegPathAdd = ad.RegPathAdd;
            LaunchPath = ad.LaunchPath;
            MinPathComp = ad.MinPathComp;
            ExeFilename = ad.ExeFilename;
            IsDisabled = ad.IsDisabled;
            AppReqs = ad.AppReqs;
            CanUpdateLaunchPath = ad.CanUpdateLaunchPath;

            ObservableCollection<IProfileDetails> collection = ad.GetProfiles();
            // The typed foreach casts each element, so any IProfileDetails that is not a
            // ProfileDetails throws InvalidCastException.
            foreach (ProfileDetails profile in collection)
            {
                bool found = false;
                foreach (ProfileDetails originalProfile in Profiles)
                {
                    // A local profile saved without an Id is also matched by name, and
                    // UpdateProfileDetails then copies the incoming Id onto it. Example: local
                    // {Id=Empty, "Profile 1"} merged with incoming {Id=G, "Profile 1"} leaves the
                    // local profile with Id G.
                    if (originalProfile.Id == profile.Id || (originalProfile.Id == Guid.Empty && originalProfile.ProfileName.Equals(profile.ProfileName)))
                    {
                        originalProfile.UpdateProfileDetails(profile);
                        found = true;
                        break;
                    }
                }
                if (!found)
                    Profiles.Add(profile);
            }
        }

        /// <summary>
        /// Cuts the launch path at its last backslash, so "C:\Games\X\x.exe" gives "C:\Games\X". A
        /// bare ExeFilename with no backslash, or a path whose only backslash is at index 0, is
        /// returned unchanged.
        /// </summary>
        public string InstallFolder
        {
            get
            {
                string exePath = GetFinalPath(true);

                if (!string.IsNullOrEmpty(exePath))
                {
                    int sep = exePath.LastIndexOf("\\");
                    if (sep > 0)
                    {
                        exePath = exePath.Substring(0, sep);
                    }
                }
                return exePath;
            }
        }

        /// <summary>
        /// Finds the literal ${max} token so OpenSubKey can replace it with ".*". The local regex
        /// declared inside OpenSubKey hides this field after that replacement.
        /// </summary>
        Regex regex = new Regex(@"\$\{max\}");

        /// <summary>
        /// Quote characters stripped from both ends of a registry value before whitespace is
        /// trimmed.
        /// </summary>
        private static char[] STRIP_CHARS = new char[] { '"', '\'' };
        /// <summary>
        /// Maps the first path segment to a root key by exact, case-sensitive name. Any other hive
        /// name gives null, so GetFinalPath falls through to its last line.
        /// </summary>
        private RegistryKey GetHive(string hiveName)
        {
            RegistryKey key = null;
            switch (hiveName)
            {
                    case "HKEY_LOCAL_MACHINE" : key = Registry.LocalMachine; break;
                    case "HKEY_CURRENT_USER" : key = Registry.CurrentUser; break;
                    case "HKEY_CURRENT_CONFIG": key = Registry.CurrentConfig; break;
            }
            return key;
        }

        /// <summary>
        /// A segment containing ${max} becomes a regex with .* in its place. A segment starting
        /// with ${ is used as a regex after its wrapper is removed. Any other segment is opened
        /// literally. For regex segments, the matching subkey name that sorts highest wins.
        /// Example: "App ${max}" with subkeys "App 2.1" and "App 3.0" opens "App 3.0". Returns null
        /// when nothing matches.
        /// </summary>
        private RegistryKey OpenSubKey(RegistryKey key, string keyName)
        {
            string pattern = null;
            if (keyName.Contains("${max}")) {
                pattern = regex.Replace(keyName, ".*");
            }
            else if (keyName.StartsWith("${")) {
                // Drops the leading "${" and the final character, so "${Foo.*}" gives "Foo.*".
                pattern = keyName.Substring("${".Length,  keyName.Length - "${".Length - 1);
            }

            if (pattern != null) {
                Regex regex = new Regex(pattern, RegexOptions.None);
                string[] names = key.GetSubKeyNames();
                if (names.Length > 0)
                {
                    string name = null;
                    foreach (string kname in names)
                    {
                        Match m = regex.Match(kname);
                        // The pattern is unanchored, so it may match anywhere in the name. Empty
                        // matches are not counted.
                        if (m.Success && m.Length > 0)
                        {
                            if (name == null)
                                name = kname;
                            else
                            {
                                // CompareTo compares text, not numbers, so "9.0" sorts above
                                // "10.0".
                                if (kname.CompareTo(name) > 0)
                                    name = kname;
                            }
                        }
                    }
                    if (name != null)
                    {
                        RegistryKey subKey = key.OpenSubKey(name);
                        if (subKey != null)
                            return subKey;
                        else
                        {
                           // When the chosen name cannot be opened under the current key, the same
                           // name is tried directly under HKEY_LOCAL_MACHINE in the 64-bit view,
                           // not under the current key's path.
                           RegistryKey TargetKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                           key = TargetKey.OpenSubKey(name);
                           return key;
                        }
                    }
                    return null;
                }
            }
            else {
                return key.OpenSubKey(keyName);
            }
            return null;
        }

        /// <summary>
        /// Splits on backslashes except inside ${...} groups, counting nested braces, so a regex
        /// containing backslashes stays in one segment. Example: "HKEY_CURRENT_USER\Soft\${G\d+}"
        /// gives ["HKEY_CURRENT_USER", "Soft", "${G\d+}"]. A $ that is not followed by { stays as
        /// plain text, and an unclosed group takes the rest of the string.
        /// </summary>
        private List<string> SplitKeys(string path)
        {
            List<string> keys = new List<string>();
            char[] arr = path.ToCharArray();
            string key = "";
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i] == '$')
                {
                    if (i + 1 < arr.Length)
                    {
                        int bCount = 1;
                        if (arr[i + 1] == '{')
                        {
                            key += (arr[i].ToString());
                            ++i;
                            key += (arr[i].ToString());
                            ++i;
                            while (i < arr.Length)
                            {
                                if (arr[i] == '{')
                                { ++bCount; }
                                else if (arr[i] == '}')
                                { --bCount; };
                                key += (arr[i].ToString());
                                if (bCount == 0)
                                    break;
                                ++i;
                            }
                            // The inner loop stops on the closing brace, and the for loop's
                            // increment then steps past it.
                            continue;
                        }
                    }
                }
                else if (arr[i] == '\\')
                {
                    // A doubled backslash adds an empty segment. A trailing backslash adds
                    // nothing, because empty text is dropped at the end.
                    keys.Add(key);
                    key = "";
                    continue;
                }
                key += (arr[i].ToString());
            }
            if (!string.IsNullOrEmpty(key))
            {
                keys.Add(key);
            }
            return keys;
        }

        /// <summary>
        /// Resolution order: an explicit LaunchPath, then the path cached by an earlier registry
        /// lookup, then the registry walk. Any exception during the walk, or a value that is not a
        /// string, falls through to the last line. That line returns the bare ExeFilename
        /// when returnPartial is set, otherwise null.
        /// </summary>
        private string GetFinalPath(bool returnPartial)
        {
            if (!string.IsNullOrEmpty(LaunchPath)) return LaunchPath;
            if (!string.IsNullOrEmpty(_altPath)) return _altPath;

            if (!string.IsNullOrEmpty(RegKeyPath))
            {
                try
                {
                    List<string> keys = SplitKeys(RegKeyPath);
                    RegistryKey key = null;
                    if (keys.Count > 0)
                    {
                        key = GetHive(keys[0]);
                        if (key != null)
                        {
                            // Each parent key is closed once its child is open. When a segment is
                            // missing, the key from RegKeyPathOld replaces the walk, and the
                            // remaining RegKeyPath segments are opened beneath it. Example: [HKLM,
                            // A, B, C] with B missing opens C under the old path's key.
                            for (int i = 1; i < keys.Count; ++i)
                            {
                                RegistryKey nkey = OpenSubKey(key, keys[i]);
                                key.Close();
                                key = nkey;
                                if (key == null)
                                {
                                    key = GetAlternateRegKeyPath();
                                    if (key == null)
                                        break;
                                }
                            }
                        }
                    }

                    if (key != null)
                    {
                        // A missing value gives "" and a non-string value gives null, and both
                        // reach the last line. A null RegKeyName reads the key's default value.
                        string path = key.GetValue(RegKeyName, "") as string;
                        key.Close();
                        if (!string.IsNullOrEmpty(path))
                        {
                            // Example: "\"C:\Games\X\"" becomes C:\Games\X.
                            path = path.Trim(STRIP_CHARS).Trim();
                            if (!string.IsNullOrEmpty(RegPathAdd) || !string.IsNullOrEmpty(ExeFilename))
                            {
                                if (!path.EndsWith("\\"))
                                    path += "\\";

                                if (!string.IsNullOrEmpty(RegPathAdd))
                                {
                                    path += RegPathAdd;
                                    if (!path.EndsWith("\\"))
                                        path += "\\";
                                }
                                // Example: registry value "C:\Games\X", RegPathAdd "bin" and
                                // ExeFilename "x.exe" give "C:\Games\X\bin\x.exe". Only this
                                // branch stores its result in _altPath.
                                return _altPath = GetProcessedExePath(path);
                            }
                            // A bare registry value is returned without caching, so the registry
                            // is read again on each call.
                            return path;
                        }
                    }
                }
                catch (Exception) 
                {  }
            }
            return returnPartial ? ExeFilename : null;
        }

        /// <summary>
        /// Walks RegKeyPathOld the same way but with no further fallback, and stops with null at
        /// the first missing segment. GetFinalPath closes the key it returns.
        /// </summary>
        public RegistryKey GetAlternateRegKeyPath()
        {
            RegistryKey key = null;
            if (!string.IsNullOrEmpty(RegKeyPathOld))
            {
                List<string> keys = SplitKeys(RegKeyPathOld);
                if (keys.Count > 0)
                {
                    key = GetHive(keys[0]);
                    if (key != null)
                    {
                        for (int i = 1; i < keys.Count; ++i)
                        {
                            RegistryKey nkey = OpenSubKey(key, keys[i]);
                            key.Close();
                            key = nkey;
                            if (key == null)
                                break;
                        }
                    }
                }
            }
            return key;
        }

        /// <summary>
        /// When ExeFilename is ${regex} and the folder exists, returns the first file whose full
        /// path matches, ignoring case. The regex is tested against the whole path, folder
        /// included, and the order files are listed in depends on the file system. Otherwise, or
        /// when nothing matches, the folder and ExeFilename are joined.
        /// </summary>
        private string GetProcessedExePath(string path)
        {
            if (!string.IsNullOrEmpty(ExeFilename) && ExeFilename.StartsWith("${") && Directory.Exists(path))
            {
                string key = ExeFilename.Substring("${".Length, ExeFilename.Length - "${".Length -1);
                try
                {
                    Regex regex = new Regex(key, RegexOptions.IgnoreCase);
                    foreach (string file in Directory.EnumerateFiles(path))
                    {
                        if (regex.IsMatch(file))
                        {
                            return file;
                        }
                    }
                }
                catch (Exception e) 
                {
                    // An invalid pattern or an I/O error is written to the console, and the joined
                    // path is returned.
                    Console.Write(e);
                }
            }
            return path + ExeFilename;
        }

        /// <summary>
        /// With returnPartial false, an empty result becomes null. With true, it becomes "", so a
        /// null or empty ExeFilename yields "".
        /// </summary>
        public string GetLaunchPath(bool returnPartial = false)
        {
            string path = GetFinalPath(returnPartial);
            if (string.IsNullOrEmpty(path))
            {
                return returnPartial ? "" : null;
            }
            return path;
        }

        /// <summary>
        /// If several profiles are active, the first one in the list wins. If none is active, the
        /// first is marked active as a side effect, which raises IsActive on it. Returns null only
        /// when there are no profiles.
        /// </summary>
        public IProfileDetails GetActiveProfile()
        {
            foreach(ProfileDetails pd in Profiles)
            {
                if (pd.IsActive)
                    return pd;
            }
            //if none is active set first to active
            if (Profiles.Count > 0)
            {
                ProfileDetails pd = Profiles.First();
                pd.IsActive = true;
                return pd;
            };
            return null;
        }

        public void SetActiveProfile(IProfileDetails newAct)
        {
            foreach (ProfileDetails pd in Profiles)
            {
                // Compares by reference. A newAct that is not in the list, or null, leaves every
                // profile inactive, and the next GetActiveProfile call then activates the first.
                pd.IsActive = (pd == newAct);
            }
        }

        /// <summary>
        /// Exact, case-sensitive name match, unlike IsProfileNameUnique.
        /// </summary>
        public IProfileDetails GetProfile(string name)
        {
            foreach (ProfileDetails p in Profiles)
                if (p.ProfileName == name)
                    return p;
            return null;
        }

        public bool IsProfileNameUnique(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            else
            {
                foreach (ProfileDetails p in Profiles)
                {
                    // Compares with ToLower in the current culture. Null or empty names are never
                    // unique.
                    if (name.ToLower().Equals(p.ProfileName.ToLower()))
                    {
                        return false;
                    }
                }
                return true;
            }
        }
        
        public AppDetails()
        {   
            // Starts empty so the profile methods never iterate a null collection.
            Profiles = new ObservableCollection<ProfileDetails>();
        }

        
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Builds a new collection holding the same profile objects. Adding to or removing from it
        /// leaves Profiles unchanged, but editing a profile in it changes Profiles.
        /// </summary>
        public ObservableCollection<IProfileDetails> GetProfiles()
        {
            ObservableCollection<IProfileDetails> col = new ObservableCollection<IProfileDetails>();
            foreach (IProfileDetails pd in Profiles)
            {
                col.Add(pd);
            }
            return col;
        }

        [XmlIgnore]
        public bool AffinityOptimized { get => _affinityOptimized; set { if (_affinityOptimized != value) { _affinityOptimized = value; OnPropertyChanged("AffinityOptimized"); } } }

        /// <summary>
        /// Matches by Id and returns right after removing, so the foreach never goes on over the
        /// changed collection.
        /// </summary>
        public bool RemoveProfile(IProfileDetails profile)
        {
            foreach(ProfileDetails p in Profiles) { 
                if(p.Id.Equals(profile.Id))
                {
                    Profiles.Remove(p);
                    return true;
                }
            }
            return false;
        }

        public void AddProfile(IMutableProfileDetails profile)
        {
            // The profile must be a MutableProfile, or the cast throws InvalidCastException.
            Profiles.Add((ProfileDetails)(MutableProfile)profile);
        }

        private bool _optimized = false;
        /// <summary>
        /// Unlike AffinityOptimized, Optimized has no XmlIgnore, so XmlSerializer writes it under
        /// its own name.
        /// </summary>
        public bool Optimized
        {
            get => _optimized;
            set
            {
                if (_optimized != value)
                {
                    _optimized = value;
                    OnPropertyChanged("Optimized");
                }
            }
        }
    }
}
