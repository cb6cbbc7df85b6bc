/*
 * Covers the profile model from file to UI copy. ProfileReader parses the shipped profile file,
 * and the LocalProfiles singleton merges, checks and saves app sets. MutableProfile and
 * MutableAppDetails buffer edits over ProfileDetails and AppDetails, and AppDetails enforces the
 * active-profile rules. Further tests check ManagedSettings without a policy and UpdateManager
 * handing a newer profile file to an IUpdateHandler. LocalProfiles and ManagedSettings are
 * process-wide, so tests that use them first call SetApps with the shipped set instead of relying
 * on what earlier tests left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Tuner.Settings;
using Xunit;

namespace Tuner.Tests
{
    public class ProfilesTests
    {
        /// <summary>
        /// Records each Profiles object the update manager hands over, so a test can count
        /// deliveries.
        /// </summary>
        private class Handler : IUpdateHandler
        {
            public List<Profiles> Read = new List<Profiles>();
            public void ProfilesRead(Profiles profiles) => Read.Add(profiles);
        }

        /// <summary>
        /// Reads the profile file at the location the settings give.
        /// </summary>
        private static Profiles Shipped() => ProfileReader.ReadProfiles(ManagedSettings.Instance.ProfileLocation);

        [Fact]
        public void ShippedProfileFileGivesItsAppsAndGlobalProfile_AndAMissingFileThrows()
        {
            Profiles profiles = Shipped();

            AppDetails app = Assert.Single(profiles.Applications);
            Assert.Equal("Notepad", app.Name);
            Assert.Equal("Default", app.ActiveProfile.ProfileName);
            Assert.True(profiles.GlobalProfile.IsGlobal);
            Assert.Equal(VISMODE.LetWindowsDecide, profiles.GlobalProfile.VisualMode);
            Assert.Equal(520191, profiles.GlobalProfile.Visuals);
            Assert.True(profiles.Timestamp > 0);
            // ThrowsAny accepts any IOException subtype, such as a file-not-found error.
            Assert.ThrowsAny<IOException>(() => ProfileReader.ReadProfiles(Path.Combine(AppContext.BaseDirectory, "missing.lpp")));
        }

        [Fact]
        public void LocalProfilesTakeANewerSetAndKeepItsTimestamp()
        {
            LocalProfiles local = LocalProfiles.Instance;
            Profiles shipped = Shipped();
            // SetApps replaces the local set and adopts its timestamp.
            local.SetApps(shipped);
            Assert.Equal(1, local.AppCount());
            Assert.Equal(shipped.Timestamp, local.GetProfileTimestamp());

            Profiles newer = Shipped();
            // A timestamp one above the stored one makes this set newer, so UpdateProfiles takes
            // its changes.
            newer.Timestamp = shipped.Timestamp + 1;
            AppDetails app = newer.Applications[0];
            app.Version = "12";
            app.Profiles.Add(new ProfileDetails { Id = Guid.NewGuid(), ProfileName = "Fast" });
            newer.Applications.Add(new AppDetails { Id = Guid.NewGuid(), Name = "Other", LaunchPath = "other.exe" });
            // The update brings in the new version string, the added profile and the added app,
            // and it moves the stored timestamp to the newer one.
            local.UpdateProfiles(newer);

            Assert.Equal(newer.Timestamp, local.GetProfileTimestamp());
            Assert.Equal(2, local.AppCount());
            Assert.Equal("12", local.GetAppDetails(app.Id).Version);
            Assert.Equal(2, local.GetAppDetails(app.Id).GetProfiles().Count);

            // ImportMissing adds only the profiles an app lacks.
            Profiles more = new Profiles();
            AppDetails known = new AppDetails { Id = app.Id, Name = app.Name };
            known.Profiles.Add(new ProfileDetails { Id = Guid.NewGuid(), ProfileName = "Quiet" });
            known.Profiles.Add(app.Profiles[0].Clone());
            more.Applications.Add(known);
            // The app already has two profiles. Of the two offered, only Quiet is new, because the
            // clone stands for a profile the app already has, so the count goes from 2 to 3.
            local.ImportMissing(more);
            Assert.Equal(3, local.GetAppDetails(app.Id).GetProfiles().Count);
        }

        [Fact]
        public void LocalProfilesRejectADuplicateAppNameOrLocation()
        {
            LocalProfiles local = LocalProfiles.Instance;
            local.SetApps(Shipped());

            // Notepad and its system path are taken by the shipped app, and an empty name is never
            // accepted. The lowercase notepad passes, so app names compare case-sensitively.
            Assert.False(local.IsAppNameUnique("Notepad"));
            Assert.False(local.IsAppLocationUnique(@"C:\Windows\System32\notepad.exe"));
            Assert.False(local.IsAppNameUnique(""));
            Assert.True(local.IsAppNameUnique("notepad"));
            Assert.True(local.IsAppLocationUnique(@"C:\Tools\other.exe"));
        }

        [Fact]
        public void LocalProfilesSaveAndReload()
        {
            LocalProfiles local = LocalProfiles.Instance;
            Profiles shipped = Shipped();
            local.SetApps(shipped);
            // CreateAppDetail gives an editable app with an id, which AddNewApp then adds to the
            // set.
            IMutableAppDetails added = local.CreateAppDetail();
            added.Name = "Added";
            added.LaunchPath = "added.exe";
            local.AddNewApp(added);
            local.UpdateGlobalSettings(shipped.GlobalProfile);
            // Save writes the set to disk, and everything asserted below must survive a fresh
            // load.
            local.Save();

            // Calling the non-public constructor gives an instance separate from the singleton,
            // which then holds what Save wrote.
            LocalProfiles reloaded = (LocalProfiles)Activator.CreateInstance(typeof(LocalProfiles), true);
            Assert.Equal(2, reloaded.AppCount());
            Assert.Equal("Added", reloaded.GetAppDetails(added.Id).Name);
            Assert.Equal("Default", reloaded.GetAppDetails(shipped.Applications[0].Id).ActiveProfile.ProfileName);
            Assert.Equal(shipped.Timestamp, reloaded.GetProfileTimestamp());
            Assert.Equal(520191, reloaded.GlobalSettings.Visuals);
        }

        [Fact]
        public void MutableProfileEditsResetAndSave()
        {
            ProfileDetails source = new ProfileDetails { Id = Guid.NewGuid(), ProfileName = "P" };
            MutableProfile profile = new MutableProfile(source);
            List<string> raised = new List<string>();
            // Property names are recorded so the test can see HasChanges being announced.
            profile.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            // Edits stay in the copy: HasChanges turns true while the source keeps the name P.
            profile.ProfileName = "Q";
            profile.ThreadModel = THREADMODEL.Custom;
            Assert.True(profile.HasChanges);
            Assert.Contains("HasChanges", raised);
            Assert.Equal("P", source.ProfileName);

            // ResetChanges throws away the edits and returns the copy to the source's values.
            profile.ResetChanges();
            Assert.False(profile.HasChanges);
            Assert.Equal("P", profile.ProfileName);

            profile.TargetAffinity = 3;
            // SaveChanges writes the buffered edits into the source and clears HasChanges.
            profile.SaveChanges();
            Assert.False(profile.HasChanges);
            Assert.Equal(3ul, source.TargetAffinity);
        }

        [Fact]
        public void MutableProfileTakesTheValuesOfAnotherProfile()
        {
            MutableProfile profile = new MutableProfile(new ProfileDetails { ProfileName = "P" });

            // The values are taken from the given profile and replace the copy's own.
            profile.UpdateProfileDetails(new ProfileDetails { ProfileName = "Q", TargetAffinity = 3 });

            Assert.Equal("Q", profile.ProfileName);
            Assert.Equal(3ul, profile.TargetAffinity);
        }

        [Fact]
        public void MutableAppDetailsActivatesTheProfileAnEditableCopyStandsFor()
        {
            AppDetails app = new AppDetails();
            ProfileDetails a = new ProfileDetails { Id = Guid.NewGuid(), ProfileName = "A" };
            ProfileDetails b = new ProfileDetails { Id = Guid.NewGuid(), ProfileName = "B" };
            app.Profiles.Add(a);
            app.Profiles.Add(b);
            MutableAppDetails mutable = new MutableAppDetails(app);

            // Assigning a wrapper activates the underlying profile object b itself, not a copy of
            // it.
            mutable.MutableActiveProfile = new MutableProfile(b);

            Assert.Same(b, app.ActiveProfile);
            Assert.Equal("B", mutable.MutableActiveProfile.ProfileName);
        }

        [Fact]
        public void AppDetailsActiveProfileRules()
        {
            AppDetails app = new AppDetails();
            Assert.Null(app.ActiveProfile);

            ProfileDetails a = new ProfileDetails { Id = Guid.NewGuid(), ProfileName = "A" };
            ProfileDetails b = new ProfileDetails { Id = Guid.NewGuid(), ProfileName = "B" };
            app.Profiles.Add(a);
            app.Profiles.Add(b);
            // With none active, the first becomes active.
            Assert.Same(a, app.ActiveProfile);
            Assert.True(a.IsActive);

            app.ActiveProfile = b;
            Assert.Same(b, app.ActiveProfile);
            Assert.False(a.IsActive);

            // Only a profile of the list itself is made active; an equal copy deactivates all.
            app.SetActiveProfile(b.Clone());
            // After the clone no profile in the list is active, so the getter picks a again.
            Assert.Same(a, app.ActiveProfile);

            // Removing a leaves b, which stays active. Profile names compare case-insensitively,
            // unlike app names, so b clashes with B.
            Assert.True(app.RemoveProfile(a));
            Assert.Same(b, app.ActiveProfile);
            Assert.False(app.IsProfileNameUnique("b"));
        }

        [Fact]
        public void WithoutAPolicyTheUsersValueStands()
        {
            // With no policy set, these setters stick; VisualOptimization is turned back on at the
            // end because the settings are shared.
            ManagedSettings.Instance.UpdateCheck = 30;
            ManagedSettings.Instance.VisualOptimization = false;

            Assert.Equal(30, ManagedSettings.Instance.UpdateCheck);
            Assert.False(ManagedSettings.Instance.HasPolicyUpdateCheck);
            Assert.False(ManagedSettings.Instance.VisualOptimization);
            Assert.True(ManagedSettings.Instance.CanUserEditOptions);
            Assert.False(ManagedSettings.Instance.HasPolicyProfileLocation);
            ManagedSettings.Instance.VisualOptimization = true;
        }

        [Fact]
        public void ANewerProfileFileReachesTheHandler_AnOlderOneDoesNot()
        {
            Handler handler = new Handler();
            long shipped = Shipped().Timestamp;
            ManagedSettings.Instance.UpdateProfiles = 1;

            // The earliest possible last-check date makes the check due now. A local timestamp one
            // below the shipped file's makes the file newer, so the handler receives it.
            Properties.Settings.Default.LastProfileCheck = DateTime.MinValue;
            LocalProfiles.Instance.SetProfileTimestamp(shipped - 1);
            UpdateManager.Instance.CheckForProfileUpdate(handler, false, "Update Profiles", "Checking for profile updates...");
            Assert.Equal(shipped, Assert.Single(handler.Read).Timestamp);

            // Not due again within the day.
            UpdateManager.Instance.CheckForProfileUpdate(handler, false, "Update Profiles", "Checking for profile updates...");
            Assert.Single(handler.Read);

            Properties.Settings.Default.LastProfileCheck = DateTime.MinValue;
            LocalProfiles.Instance.SetProfileTimestamp(shipped);
            // The check is due again, but an equal timestamp is not newer, so the handler still
            // holds only one set.
            UpdateManager.Instance.CheckForProfileUpdate(handler, false, "Update Profiles", "Checking for profile updates...");
            Assert.Single(handler.Read);
        }
    }
}
