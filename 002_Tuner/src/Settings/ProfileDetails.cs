using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using TunerHelper;

namespace Tuner.Settings
{
    /// <summary>
    /// Thread pool priority
    /// </summary>
    public enum THREADPRIORITY
    {
        /// <summary>
        /// Default value for thread mode
        /// </summary>
        Default = -1,
        /// <summary>
        /// Numbering continues from Default = -1, so Normal is 0 and Higher is 1. A
        /// zero-initialised field therefore reads as Normal, not Default.
        /// </summary>
        Normal,
        Higher,
        Idle,
        BelowNormal,
        AboveNormal
    }
    /// <summary>
    /// Thread Model of the application
    /// Single-threaded application is issolated to a single core while
    /// Multi-threaded is possibly issolated to multiple NUMA nodes
    /// Default uses the generally accepted value for the application
    /// </summary>
    public enum THREADMODEL
    {
        /// <summary>
        /// Default value. No optimizations will be done.
        /// </summary>
        Default = -1,
        /// <summary>
        /// Single-threaded. Issolates the application to a single logical CPU
        /// </summary>
        Single,
        /// <summary>
        /// Multi-threaded. Issolates the application to multiple NUMA nodes.
        /// </summary>
        [Obsolete]
        Multi,
        /// <summary>
        /// Uses the profile's TargetAffinity and OtherAffinity masks.
        /// </summary>
        Custom,
    }
    /// <summary>
    /// For tri-state settings... so far only used for HyperThreading and NUMA radio buttons
    /// </summary>
    public enum STATE
    {
        /// <summary>
        /// Default is 0, so default(STATE) and an unset field both read as Default. On is 1, Off is
        /// 2 and Unknown is 3.
        /// </summary>
        Default = 0,
        On,
        Off,
        Unknown,
        Enabled = On,
        Disabled = Off
    }

    /// <summary>
    /// Determines the mode for visuals being used. In HiResClock mode
    /// (and to a lesser effect in OS mode), the visuals frame rate is
    /// being "capped" to what's selected in profile and then is monitored
    /// with a high resolution clock. If frame is rendered too quickly,
    /// the app pauses until it's time to render next frame.
    /// 
    /// AppControl merely
    /// trusts/relies on the application itself to start the rendering
    /// after some amount of time. Application may use QueryPerformanceClock
    /// or OS counter or some other method to count the seconds. To work
    /// as expected the application MUST not try to "catch up" by skipping
    /// renders on the pipeline. For example, if the app expects to render
    /// 1/30 of a second as per profile, but it takes longer than that
    /// to render a frame (40fps?), the application should simply NOT
    /// try to render faster to "catch up" with a "virtual clock
    /// or similar methods.
    /// </summary>
    public enum VISMODE
    {
        /// <summary>
        /// Default is 0, so an unset field reads as Default. HiResClock is 1, OS is 2 and
        /// Appcontrol is 3.
        /// </summary>
        Default = 0,
        HiResClock,
        OS,
        Appcontrol,
        // The same slots under the names of Windows' VisualFXSetting values 0-3.
        LetWindowsDecide = Default,
        BestAppearance = HiResClock,
        BestPerformance = OS,
        Custom = Appcontrol
    }

    /// <summary>
    /// Intended for use with DataBinding with INotifyPropertyChanged. 
    /// SaveChanges and ResetChanges can be used to commit changes or remove them
    /// to the original profile
    /// </summary>
    public class MutableProfile : IMutableProfileDetails, INotifyPropertyChanged
    {
        /// <summary>
        /// The profile this copy edits. Edits stay in the fields below until SaveChanges writes
        /// them back. HasChanges and IsGlobal read it live, and ResetChanges reloads from it.
        /// </summary>
        ProfileDetails source;
        /// <summary>
        /// A null source makes Init throw, so the constructor requires a profile. Init goes through
        /// the setters, so every field initialiser below is overwritten before the constructor
        /// returns.
        /// </summary>
        public MutableProfile(ProfileDetails source)
        {
            this.source = source;
            Init(source, this);
        }

        /// <summary>
        /// Returns the source, not this copy, so unsaved edits are not visible through the result.
        /// </summary>
        public static explicit operator ProfileDetails(MutableProfile inst)
        {
            return inst.source;
        }

        /// <summary>
        /// Every change also raises HasChanges, so a binding on it re-evaluates without each setter
        /// naming it. Nothing is raised while no handler is attached.
        /// </summary>
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                this.PropertyChanged(this, new PropertyChangedEventArgs("HasChanges"));
            }
        }

        /// <summary>
        /// Copies through the setters, so each property raises its own notification plus
        /// HasChanges. IsGlobal is not copied because it is always read from source. Each line is
        /// independent, so the order carries no meaning.
        /// </summary>
        private void Init(IProfileDetails from, IMutableProfileDetails to)
        {
            to.Graphics = from.Graphics;
            to.CmdLine = from.CmdLine;
            to.HyperT = from.HyperT;
            to.Id = from.Id;
            to.IsActive = from.IsActive;
            to.NUMA = from.NUMA;
            to.OtherAffinity = from.OtherAffinity;
            to.TargetAffinity = from.TargetAffinity;
            to.ThreadModel = from.ThreadModel;
            to.ThreadPriority = from.ThreadPriority;
            to.VisualMode = from.VisualMode;
            to.Visuals = from.Visuals;
            to.PowerScheme = from.PowerScheme;
            to.ProfileName = from.ProfileName;
            to.StartDir = from.StartDir;
        }

        string _startDir;
        public string StartDir
        {
            get { return _startDir; }
            set { _startDir = value; NotifyPropertyChanged(); }
        }

        ulong _targetAffinity = 0;
        public ulong TargetAffinity
        {
            get { return _targetAffinity; }
            set { _targetAffinity = value; NotifyPropertyChanged(); }
        }

        THREADMODEL _threadModel = THREADMODEL.Default;
        public THREADMODEL ThreadModel
        {
            get { return _threadModel; }
            set { _threadModel = value; NotifyPropertyChanged(); }
        }

        THREADPRIORITY _threadPriority = THREADPRIORITY.Default;
        public THREADPRIORITY ThreadPriority
        {
            get { return _threadPriority; }
            set { _threadPriority = value; NotifyPropertyChanged(); }
        }

        VISMODE _vismode = VISMODE.Default;
        public VISMODE VisualMode
        {
            get { return _vismode; }
            set { _vismode = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// Init in the constructor replaces this, so the value is never returned to a caller.
        /// </summary>
        int _visuals = 262144;
        public int Visuals
        {
            get { return _visuals; }
            set { _visuals = value; NotifyPropertyChanged(); }
        }

        string _cmdLine;
        public string CmdLine
        {
            get { return _cmdLine; }
            set { _cmdLine = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// Init in the constructor replaces this, so the value is never returned to a caller.
        /// </summary>
        int _graphics = 0xFFFFFF;
        public int Graphics
        {
            get { return _graphics; }
            set { _graphics = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// True when any editable field differs from source. Strings compare by value, so two nulls
        /// match but null and empty do not. IsGlobal is left out because it always comes from
        /// source and cannot differ.
        /// </summary>
        public bool HasChanges
        {
            get
            {
                return CmdLine != source.CmdLine ||
                    Graphics != source.Graphics ||
                    HyperT != source.HyperT ||
                    Id != source.Id ||
                    IsActive != source.IsActive ||
                    NUMA != source.NUMA ||
                    OtherAffinity != source.OtherAffinity ||
                    PowerScheme != source.PowerScheme ||
                    ProfileName != source.ProfileName ||
                    StartDir != source.StartDir ||
                    TargetAffinity != source.TargetAffinity ||
                    ThreadModel != source.ThreadModel ||
                    ThreadPriority != source.ThreadPriority ||
                    VisualMode != source.VisualMode ||
                    Visuals != source.Visuals
                    ;
            }
        }

        public STATE HyperT
        {
            get { return _hypert; }
            set { _hypert = value; NotifyPropertyChanged(); }
        }
        STATE _hypert = STATE.Default;

        public Guid Id
        {
            get { return _id; }
            set { _id = value; NotifyPropertyChanged(); }
        }
        Guid _id;

        public bool IsActive
        {
            get { return _isActive; }
            set { _isActive = value; NotifyPropertyChanged(); }
        }
        bool _isActive = false;

        /// <summary>
        /// Read-only and taken from source, so it cannot be edited here and never counts as a
        /// change.
        /// </summary>
        public bool IsGlobal => source.IsGlobal;

        public STATE NUMA
        {
            get { return _numa; }
            set { _numa = value; NotifyPropertyChanged(); }
        }
        STATE _numa = STATE.Default;

        public ulong OtherAffinity
        {
            get { return _otherAffinity; }
            set { _otherAffinity = value; NotifyPropertyChanged(); }
        }
        ulong _otherAffinity;

        public Guid PowerScheme
        {
            get { return _powerscheme; }
            set { _powerscheme = value; NotifyPropertyChanged(); }
        }
        Guid _powerscheme = Guid.Empty;

        public string ProfileName
        {
            get { return _profileName; }
            set { _profileName = value; NotifyPropertyChanged(); }
        }
        string _profileName;


        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Resets the instances to match current source
        /// </summary>
        public void ResetChanges()
        {
            // Discards local edits. Every property is reloaded from source and raises its
            // notification.
            Init(source, this);
            NotifyPropertyChanged("HasChanges");
        }
        /// <summary>
        /// Updates the instances current source profile to the new values
        /// </summary>
        public void SaveChanges()
        {
            // Writes the backing fields rather than the properties, so no per-field notification
            // is raised here. Only HasChanges is announced, once all fields are copied. Id is
            // copied as well, so an edited Id changes the source's identity.
            source.StartDir = _startDir;
            source.TargetAffinity = _targetAffinity;
            source.ThreadModel = _threadModel;
            source.ThreadPriority = _threadPriority;
            source.VisualMode = _vismode;
            source.Visuals = _visuals;
            source.CmdLine = _cmdLine;
            source.Graphics = _graphics;
            source.HyperT = _hypert;
            source.Id = _id;
            source.IsActive = _isActive;
            source.NUMA = _numa;
            source.OtherAffinity = _otherAffinity;
            source.PowerScheme = _powerscheme;
            source.ProfileName = _profileName;

            NotifyPropertyChanged("HasChanges");
        }
        public void UpdateProfileDetails(IProfileDetails pd)
        {
            // Replaces local edits with pd's values; source is unchanged until SaveChanges.
            Init(pd, this);
        }
    }

    /// <summary>
    /// Intended for databinding for INotifyPropertyChanged. SaveChanges commits the content to the serialized database
    /// </summary>
    public class MutableAppDetails : IMutableAppDetails, INotifyPropertyChanged
    {
        /// <summary>
        /// The wrapped application. Every property reads and writes it directly, so changes apply
        /// at once. There is no local copy, no HasChanges and nothing to reset.
        /// </summary>
        AppDetails _app;

        public MutableAppDetails(AppDetails app)
        {
            _app = app;
            // Re-raises the app's own change events from this wrapper, so bindings to the wrapper
            // also see changes made on the AppDetails elsewhere.
            _app.PropertyChanged += _app_PropertyChanged;
        }
        ~MutableAppDetails()
        {
            if (_app != null)
            {
                _app.PropertyChanged -= _app_PropertyChanged;
            }
        }

        private void _app_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged(e.PropertyName);
        }

        /// <summary>
        /// Returns the wrapped instance itself, so writes through either object land on the same
        /// data.
        /// </summary>
        public static explicit operator AppDetails(MutableAppDetails inst)
        {
            return inst._app;
        }

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        public IProfileDetails ActiveProfile
        {
            get => _app.ActiveProfile;
            set
            {
                _app.ActiveProfile = value;
                NotifyPropertyChanged();
            }
        }
        public bool AffinityOptimized
        {
            get => _app.AffinityOptimized;
            set
            {
                _app.AffinityOptimized = value;
                NotifyPropertyChanged();
            }

        }

        /// <summary>
        /// Unlike most setters here, this one raises no notification of its own. Bindings update
        /// only through events that _app raises.
        /// </summary>
        public AppRequirements AppReqs
        {
            get => _app.AppReqs;
            set => _app.AppReqs = value;
        }
        public bool CanUpdateLaunchPath
        {
            get => _app.CanUpdateLaunchPath;
            set
            {
                _app.CanUpdateLaunchPath = value;
                NotifyPropertyChanged();
            }
        }
        public string ExeFilename
        {
            get => _app.ExeFilename;
            set
            {
                _app.ExeFilename = value;
                NotifyPropertyChanged();
            }
        }

        public string FullName => _app.FullName;

        public Guid Id
        {
            get => _app.Id;
            set
            {
                _app.Id = value;
                NotifyPropertyChanged();
            }
        }

        public BitmapSource Image => _app.Image;
        public string ImageName
        {
            get => _app.ImageName;
            set
            {
                _app.ImageName = value;
                NotifyPropertyChanged();
            }
        }
        public bool IsDisabled
        {
            get => _app.IsDisabled;
            set
            {
                _app.IsDisabled = value;
                NotifyPropertyChanged();
            }
        }
        public bool IsInstalled
        {
            get => _app.IsInstalled;
            set
            {
                _app.IsInstalled = value;
                NotifyPropertyChanged();
            }
        }
        public string LaunchPath
        {
            get => _app.LaunchPath;
            set
            {
                _app.LaunchPath = value;
                NotifyPropertyChanged();
            }
        }


        public string MinPathComp
        {
            get => _app.MinPathComp;
            set
            {
                _app.MinPathComp = value;
                NotifyPropertyChanged();
            }
        }
        public string Name
        {
            get => _app.Name;
            set
            {
                _app.Name = value;
                NotifyPropertyChanged();
            }
        }
        public string RegKeyName
        {
            get => _app.RegKeyName;
            set
            {
                _app.RegKeyName = value;
                NotifyPropertyChanged();
            }
        }
        public string RegKeyPath
        {
            get => _app.RegKeyPath;
            set
            {
                _app.RegKeyPath = value;
                NotifyPropertyChanged();
            }
        }

        public string RegKeyPathOld
        {
            get => _app.RegKeyPathOld;
            set
            {
                _app.RegKeyPathOld = value;
                NotifyPropertyChanged();
            }
        }
        public string RegPathAdd
        {
            get => _app.RegPathAdd;
            set
            {
                _app.RegPathAdd = value;
                NotifyPropertyChanged();
            }
        }
        public string Version
        {
            get => _app.Version;
            set
            {
                _app.Version = value;
                NotifyPropertyChanged();
            }
        }
        public string InstallFolder => _app.InstallFolder;
        /// <summary>
        /// As with AppReqs, this setter raises no notification of its own.
        /// </summary>
        public bool Optimized
        {
            get => _app.Optimized;
            set => _app.Optimized = value;
        }

        /// <summary>
        /// Each get wraps the active profile in a new MutableProfile. Edits must be made and saved
        /// on one held instance, because a second get starts again from the source. The direct cast
        /// throws if the active profile is not a ProfileDetails. A null active profile makes the
        /// MutableProfile constructor throw.
        /// </summary>
        public IMutableProfileDetails MutableActiveProfile
        {
            get => new MutableProfile((ProfileDetails)_app.ActiveProfile);
            set
            {
                // Makes the copy's source, the app's own profile, the active one.
                _app.ActiveProfile = (ProfileDetails)(MutableProfile)value;
                NotifyPropertyChanged();
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        public string GetLaunchPath(bool returnPartial = false)
        {
            return _app.GetLaunchPath(returnPartial);
        }

        /// <summary>
        /// Serialises profile-list access made through this wrapper only. It is per instance, so
        /// two wrappers over the same AppDetails do not exclude each other.
        /// </summary>
        object profileLock = new object();
        /// <summary>
        /// Returns a snapshot of fresh copies. Adding or removing items in the result does not
        /// change the app's profile list. Edits reach a profile only through SaveChanges on its
        /// copy.
        /// </summary>
        public ObservableCollection<IMutableProfileDetails> GetMutableProfiles()
        {
            var ret = new ObservableCollection<IMutableProfileDetails>();
            lock (profileLock)
            {
                foreach (ProfileDetails p in _app.Profiles)
                {
                    ret.Add(new MutableProfile(p));
                }
            }
            return ret;
        }
        public int GetPriority() => _app.GetPriority();
        public IProfileDetails GetProfile(string name)
        {

            return _app.GetProfile(name);
        }
        public IProfileDetails GetProfileDetails(Guid id)
        {
            lock (profileLock)
            {
                return _app.GetProfileDetails(id);
            }
        }
        public ObservableCollection<IProfileDetails> GetProfiles()
        {
            lock (profileLock)
            {
                // Copied under the lock, so the caller can enumerate the result while the app's
                // list changes.
                return new ObservableCollection<IProfileDetails>(_app.Profiles);
            }
        }

        /// <summary>
        /// Returns null when no profile has this id; otherwise returns a new editable copy.
        /// </summary>
        public IMutableProfileDetails GetMutableProfileDetails(Guid id)
        {
            lock (profileLock)
            {
                var pd = _app.GetProfileDetails(id);
                if (pd != null)
                {
                    return new MutableProfile((ProfileDetails)pd);
                }
            }
            return null;
        }
        /// <summary>
        /// Profile names must be unique
        /// </summary>
        public bool IsProfileNameUnique(string name) => _app.IsProfileNameUnique(name);
        /// <summary>
        /// Profile must exist in application
        /// </summary>
        public void SetActiveProfile(IProfileDetails newAct)
        {
            _app.SetActiveProfile(newAct);
        }
        public void SetPriority(int val) => _app.SetPriority(val);
        /// <summary>
        /// Returns false if profile doesn't exist in the app, or is no longer active (in which case the next
        /// active profile that's in the list will be made active)
        /// </summary>
        public bool RemoveProfile(IProfileDetails profile)
        {
            lock (profileLock)
            {
                return _app.RemoveProfile(profile);
            }
        }

        public void UpdateAppDetails(IAppDetails from)
        {
            _app.UpdateAppDetails(from);
        }
        /// <summary>
        /// Adds a profile to the application
        /// </summary>
        public void AddProfile(IMutableProfileDetails profile)
        {
            lock (profileLock)
            {
                _app.AddProfile(profile);
            }
        }
    }
}
