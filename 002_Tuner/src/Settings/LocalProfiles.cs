/*
 * Keeps one process-wide store of per-application tuning profiles and a global profile, held in an
 * AppSettings object created along with the singleton. Most reads work on a list snapshot or on
 * new MutableAppDetails wrappers taken under appListLock, and every change to settings.AppList
 * happens under the same lock. Save writes the settings and then raises OnSave. List edits do not
 * save on their own, but SetProfileTimestamp does. An imported Profiles either replaces the app
 * list (SetApps) or is merged into it by Id (UpdateProfiles).
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Tuner.Optimization;

namespace Tuner.Settings {
    internal sealed class LocalProfiles {
        public static LocalProfiles Instance { get => _inst; }
        public delegate void SaveDelegate();
        public event SaveDelegate OnSave;

        /// <summary>
        /// Guards settings.AppList and the timestamp. C# locks are reentrant on the same thread, so
        /// UpdateProfiles can hold it while UpdateApps, ImportMissing and SetProfileTimestamp take
        /// it again.
        /// </summary>
        private object appListLock = new object();

        AppSettings settings;

        /// <summary>
        /// Built by the static initializer, so Instance is set before any caller can read it.
        /// </summary>
        private static LocalProfiles _inst = new LocalProfiles();

        private LocalProfiles() {
            settings = new AppSettings();
        }

        public void Save() {
            settings.Save();
            // Handlers run only after settings.Save returns, so they are skipped if saving throws.
            OnSave?.Invoke();
        }

        // Returns a shallow snapshot of the AppList.
        public List<IAppDetails> AppListSnapshot() {
            lock (appListLock) {
                // Callers can iterate the copy without holding the lock while other threads add or
                // remove apps.
                return new List<IAppDetails>(settings.AppList);
            }
        }

        // Creates an ObservableCollection of mutable app details.
        public ObservableCollection<IMutableAppDetails> GetMutableAppList() {
            ObservableCollection<IMutableAppDetails> retVal = new ObservableCollection<IMutableAppDetails>();
            lock (appListLock) {
                // Each element is cast to AppDetails, so every entry in AppList must be an
                // AppDetails.
                foreach (AppDetails appData in settings.AppList) {
                    retVal.Add(new MutableAppDetails(appData));
                }
            }
            return retVal;
        }

        public bool IsAppNameUnique(string name) {
            // A null or empty name counts as taken. string.Equals is ordinal and case-sensitive,
            // so "Game" and "game" are both allowed.
            if (string.IsNullOrEmpty(name) || AppListSnapshot().Exists(appData => name.Equals(appData.Name))) {
                return false;
            }

            return true;
        }

        public bool IsAppLocationUnique(string location) {
            if (string.IsNullOrEmpty(location) || AppListSnapshot().Exists(appData => location.Equals(appData.LaunchPath))) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the first app, in list order, that owns a profile equal to pd, or null if no app
        /// does.
        /// </summary>
        public IAppDetails GetAppDetails(IProfileDetails pd) {
            // Use snapshot for read-only operations.
            List<IAppDetails> snapshot = AppListSnapshot();
            foreach (IAppDetails app in snapshot) {
                foreach (IProfileDetails profile in app.GetProfiles()) {
                    if (profile.Equals(pd)) {
                        return app;
                    }
                }
            }

            return null;
        }

        public IMutableAppDetails CreateAppDetail() {
            return new MutableAppDetails(new AppDetails() { Id = Guid.NewGuid() });
        }

        public void AddAppDetail(IMutableAppDetails app) {
            // Only AppDetails and MutableAppDetails are added. Any other IMutableAppDetails
            // implementation leaves the list unchanged, and no duplicate Id check is made.
            if (app is AppDetails) {
                AppDetails appDetails = (AppDetails)app;
                lock (appListLock) {
                    settings.AppList.Add(appDetails);
                }
            } else if (app is MutableAppDetails) {
                MutableAppDetails appDetails = (MutableAppDetails)app;
                lock (appListLock) {
                    settings.AppList.Add((AppDetails)appDetails);
                }
            }
        }

        // Returns app details from snapshot (matched by Id).
        public IAppDetails GetAppDetails(Guid id) {
            List<IAppDetails> snapshot = AppListSnapshot();
            foreach (IAppDetails app in snapshot) {
                if (app.Id == id) {
                    return app;
                }
            }
            return null;
        }

        // Returns a new mutable copy of the app details with the specified id (or null if not found).
        public IMutableAppDetails GetMutableAppDetails(Guid id) {
            lock (appListLock) {
                foreach (AppDetails app in settings.AppList) {
                    if (app.Id == id) {
                        // Return a copy so that the inner list cannot be altered externally.
                        return new MutableAppDetails(app);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Captures the current system state as the global profile: graphics settings, the active
        /// power scheme and the visual effects. It then persists it and raises OnSave.
        /// </summary>
        private void InitGlobalSettings() {
            ProfileDetails globalProfile = new ProfileDetails();
            globalProfile.Id = ProfileDetails.GLOBAL_GUID;
            globalProfile.ProfileName = "Global Settings";
            globalProfile.Graphics = GFXSettings.GetInstance().GetGlobalSettings();
            globalProfile.PowerScheme = PowerSettings.Instance.GetActivePowerSchemeGuid();
            VisualEffectsSettings visualEffects = new VisualEffectsSettings();
            globalProfile.VisualMode = visualEffects.GetVisualMode();
            globalProfile.Visuals = visualEffects.GetVisualEffectsFlags();
            settings.GlobalSettings = globalProfile;
            Save();
        }

        public void AddNewApp(IMutableAppDetails ad) {
            lock (appListLock) {
                // Throws InvalidCastException unless ad is a MutableAppDetails.
                settings.AppList.Add((AppDetails)(MutableAppDetails)ad);
            }
        }

        public void RemoveApp(IAppDetails app) {
            lock (appListLock) {
                foreach (AppDetails existing in settings.AppList) {
                    if (existing.Id.Equals(app.Id)) {
                        // Removes only the first entry with the matching Id. The break is needed
                        // because changing a List during foreach makes the next iteration throw.
                        settings.AppList.Remove(existing);
                        break;
                    }
                }
            }
        }

        public IMutableProfileDetails GlobalSettings {
            get {
                // The first read with no stored global profile builds one from the system and
                // saves it. Every read returns a new MutableProfile wrapper.
                if (settings.GlobalSettings == null) {
                    InitGlobalSettings();
                }
                return new MutableProfile(settings.GlobalSettings);
            }
        }

        public void UpdateGlobalSettings(ProfileDetails globalSettings) { 
            // Takes no lock and does not save.
            settings.GlobalSettings = globalSettings;
        }

        public void UpdateApps(IList<AppDetails> apps) {
            foreach (var item in apps) {
                // Ids not yet stored are appended. For known Ids, UpdateAppDetails is called on
                // the object that GetMutableAppDetails returns.
                var app = GetMutableAppDetails(item.Id);
                if (app == null)
                    AddNewApp(new MutableAppDetails(item));
                else
                    app.UpdateAppDetails(item);
            }
        }

        public void SetApps(Profiles profile) {
            lock (appListLock) {
                // The timestamp is written and saved before the new apps are added, and the
                // refilled list itself is not saved.
                settings.AppList.Clear();
                SetProfileTimestamp(profile.Timestamp);
                foreach (var app in profile.Applications) {
                    settings.AppList.Add(app);
                }
            }
        }

        public void ImportMissing(Profiles profile) {
            foreach (var item in profile.Applications) {
                IMutableAppDetails app = GetMutableAppDetails(item.Id);
                if (app == null) {
                    app = new MutableAppDetails(item);
                    // New apps are added first, then each imported profile whose Id the app lacks
                    // is added to it. Profiles that already exist are left unchanged.
                    AddAppDetail(app);
                }
                foreach (var availProfile in item.GetProfiles()) {
                    IProfileDetails foundProfile = app.GetProfileDetails(availProfile.Id);
                    if (foundProfile == null) {
                        app.AddProfile(new MutableProfile((ProfileDetails)availProfile));
                    }
                }
            }
        }

        // Update profiles lock appList while modifying it.
        public void UpdateProfiles(Profiles profiles) {
            // Holding the lock across the whole merge keeps other threads from seeing a
            // half-merged list. The global profile is replaced only when the import carries one.
            lock (appListLock) {
                SetProfileTimestamp(profiles.Timestamp);
                UpdateApps(profiles.Applications);
                ImportMissing(profiles);
                if (profiles.GlobalProfile != null) {
                    settings.GlobalSettings = profiles.GlobalProfile;
                }
            }
        }

        public void SetAppDetails(IList<IMutableAppDetails> newList) {
            lock (appListLock) {
                settings.AppList.Clear();
                foreach (var muApp in newList) {
                    // Every item must be a MutableAppDetails, otherwise the cast throws partway
                    // through, after the list has already been cleared.
                    settings.AppList.Add((AppDetails)(MutableAppDetails)muApp);
                }
            }
        }

        public IMutableProfileDetails CreateProfile() {
            return new MutableProfile(new ProfileDetails() { Id = Guid.NewGuid() });
        }

        public int AppCount() {
            lock (appListLock) {
                return settings.AppList.Count;
            }
        }

        public void Upgrade() {
            settings.Upgrade();
        }

        public long GetProfileTimestamp() {
            // Read without taking appListLock.
            return settings.ProfileSourceTimestamp;
        }

        public void SetProfileTimestamp(long timestamp) {
            lock (appListLock) {
                settings.ProfileSourceTimestamp = timestamp;
                // Calls settings.Save directly rather than Save, so OnSave is not raised.
                settings.Save();
            }
        }
    }
}
