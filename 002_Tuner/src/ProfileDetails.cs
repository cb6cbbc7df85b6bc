/*
 * Holds one launch profile's settings, each backed by a field whose setter raises PropertyChanged
 * only when the value really changes, and stored as XML under short element names. CopySettings is
 * the one copy routine, used by UpdateProfileDetails to merge into this instance and by Clone to
 * fill a new one. Setting VisualMode also rewrites Visuals, so the order of copying matters.
 * Equals compares every setting, but compares the affinity masks only under the Custom thread
 * model, while GetHashCode uses only Id. IsGlobal marks the profile whose Id equals GLOBAL_GUID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Tuner.Settings;

namespace Tuner
{
    [Serializable()]
    public class ProfileDetails : INotifyPropertyChanged, IProfileDetails
    {
        private bool _isActive;
        private Guid _powerscheme = Guid.Empty;
        private string _startDir;
        private string _cmdLine;
        private STATE _hypert = STATE.Default;
        private STATE _numa = STATE.Default;
        /// <summary>
        /// Same starting value that the VisualMode setter assigns for modes other than
        /// BestAppearance and LetWindowsDecide.
        /// </summary>
        private int _visuals = 262144;
        private Guid _id;
        private THREADMODEL _threadModel = THREADMODEL.Default;
        /// <summary>
        /// Affinity masks start at zero, and Equals compares them only when ThreadModel is Custom.
        /// </summary>
        private ulong _targetAffinity = 0;
        private ulong _otherAffinity = 0;
        private THREADPRIORITY _threadPriority = THREADPRIORITY.Default;
        private VISMODE _vismode = VISMODE.Default;
        private int _graphics = 16777215;
        private string _profileName;

        [XmlIgnore]
        public bool IsGlobal
        {
            // Derived from Id on every read and never serialized.
            get => GLOBAL_GUID.Equals(Id);
        }

        /// <summary>
        /// Reserved Id for the global profile.
        /// </summary>
        public static Guid GLOBAL_GUID = new Guid("CA766A15-1127-46EC-A551-D12420CC4751");

        [XmlElement("PS")]
        public Guid PowerScheme { get => _powerscheme; set { if (_powerscheme != value) { _powerscheme = value; OnPropertyChanged("PowerScheme"); } } }

        [XmlElement("SD")]
        public string StartDir { get => _startDir; set { if (_startDir != value) { _startDir = value; OnPropertyChanged("StartDir"); } } }

        [XmlElement("CL")]
        public string CmdLine { get => _cmdLine; set { if (_cmdLine != value) { _cmdLine = value; OnPropertyChanged("CmdLine"); } } }

        [XmlElement("Id")]
        public Guid Id { get => _id; set  { if (value != _id) { _id = value; OnPropertyChanged("Id"); } } }

        [XmlElement("TM")]
        public THREADMODEL ThreadModel { get => _threadModel; set { if (_threadModel != value) { _threadModel = value; OnPropertyChanged("ThreadModel"); } } }

        [XmlElement("TA")]
        public ulong TargetAffinity { get => _targetAffinity; set { if (_targetAffinity != value) { _targetAffinity = value; OnPropertyChanged("TargetAffinity"); } } }

        [XmlElement("OA")]
        public ulong OtherAffinity { get => _otherAffinity; set { if (_otherAffinity != value) { _otherAffinity = value; OnPropertyChanged("OtherAffinity"); } } }

        [XmlElement("TP")]
        public THREADPRIORITY ThreadPriority { get => _threadPriority; set { if (_threadPriority != value) { _threadPriority = value; OnPropertyChanged("ThreadPriority"); } } }

        /// <summary>
        /// Serialized, so the active choice persists across saves.
        /// </summary>
        [XmlElement("IA")]
        public bool IsActive { get => _isActive; set { if (_isActive != value) { _isActive = value; OnPropertyChanged("IsActive"); } } }
        [XmlElement("HT")]
        public STATE HyperT { get => _hypert; set { if (_hypert != value) { _hypert = value; OnPropertyChanged("HyperT"); } } }
        [XmlElement("NU")]
        public STATE NUMA { get => _numa; set { if(_numa != value) { _numa = value; OnPropertyChanged("NUMA"); } } }
        [XmlElement("VM")]
        public VISMODE VisualMode { get => _vismode; set { if (_vismode != value) { _vismode = value; OnPropertyChanged("VisualMode");
                    // Changing the mode overwrites any custom Visuals and raises two
                    // notifications. Example: moving from Default to BestAppearance sets Visuals
                    // to 520191, and any other mode sets 262144.
                    if (_vismode == VISMODE.BestAppearance || _vismode == VISMODE.LetWindowsDecide)
                        Visuals = 520191;
                    else
                        Visuals = 262144;
                }
            } 
        }
        [XmlElement("VI")]
        public int Visuals { get => _visuals; set { if (_visuals != value) {_visuals = value; OnPropertyChanged("Visuals"); } } }
        [XmlElement("GFX")]
        public int Graphics { get => _graphics; set { if (_graphics != value) { _graphics = value; OnPropertyChanged("Graphics"); } } }
        [XmlElement("PN")]
        public string ProfileName { get => _profileName; set { if (_profileName != value) { _profileName = value; OnPropertyChanged("ProfileName"); } } }
        public ProfileDetails()
        {
            // Id stays Guid.Empty until it is assigned, and UpdateAppDetails matches such profiles
            // by name.
            ProfileName = "Profile 1";
        }

        public void UpdateProfileDetails(ProfileDetails pd)
        {
            // Copies every setting from pd, including Id and IsActive.
            CopySettings(pd, this);
        }

        public ProfileDetails Clone()
        {
            ProfileDetails newPD = new ProfileDetails();
            // The clone keeps the source's Id and compares equal to it. RemoveProfile and
            // GetProfileDetails match by Id, so they cannot tell the two apart.
            CopySettings(this, newPD);
            return newPD;
        }

        /// <summary>
        /// Does nothing when either side is null. Visuals is copied after VisualMode so the
        /// source's own Visuals overrides the value that the VisualMode setter derived. Example: a
        /// source with BestAppearance and Visuals 123 leaves the target at 123.
        /// </summary>
        private void CopySettings(IProfileDetails fromPD, ProfileDetails toPD)
        {
            if (fromPD == null || toPD == null) return;
            toPD.Id = fromPD.Id;
            toPD.ProfileName = fromPD.ProfileName;
            toPD.CmdLine = fromPD.CmdLine;
            toPD.StartDir = fromPD.StartDir;
            toPD.PowerScheme = fromPD.PowerScheme;
            toPD.ThreadPriority = fromPD.ThreadPriority;
            toPD.TargetAffinity = fromPD.TargetAffinity;
            toPD.OtherAffinity = fromPD.OtherAffinity;
            toPD.ThreadModel = fromPD.ThreadModel;
            toPD.IsActive = fromPD.IsActive;
            toPD.HyperT = fromPD.HyperT;
            toPD.NUMA = fromPD.NUMA;
            toPD.VisualMode = fromPD.VisualMode;
            toPD.Visuals = fromPD.Visuals;
            toPD.Graphics = fromPD.Graphics;
        }

        public override bool Equals(object obj)
        {
            // Requires the exact same runtime type, so a subclass instance never equals a base
            // instance.
            if(obj == null || GetType() != obj.GetType()) return false;

            ProfileDetails pd = (ProfileDetails)obj;
            return  Id == pd.Id
                && ProfileName == pd.ProfileName
                && PowerScheme == pd.PowerScheme
                && StartDir == pd.StartDir
                && CmdLine == pd.CmdLine
                && ThreadPriority == pd.ThreadPriority
                && ThreadModel == pd.ThreadModel
                && IsActive == pd.IsActive
                && HyperT == pd.HyperT
                && NUMA == pd.NUMA
                && VisualMode == pd.VisualMode
                && Visuals == pd.Visuals
                && Graphics == pd.Graphics
                && ((ThreadModel != THREADMODEL.Custom) || ((TargetAffinity == pd.TargetAffinity) && (OtherAffinity == pd.OtherAffinity)));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public override int GetHashCode()
        {
            // Uses only Id, which equal profiles share. Id has a setter, so changing it on a
            // profile held in a hash-based collection breaks lookups for that profile.
            return 2108858624 + EqualityComparer<Guid>.Default.GetHashCode(Id);
        }
    }
}
