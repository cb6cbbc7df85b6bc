/*
 * Stores per-user application settings as XML through the ApplicationSettingsBase indexer, keyed
 * by each property's name. Getters turn an unset value into a usable default where they can:
 * DateTime.MinValue for the app list update time, a new empty list for the app list, and zero for
 * the profile source timestamp.
 */
using System;
using System.Collections.ObjectModel;


namespace Tuner
{
    [global::System.Configuration.SettingsSerializeAsAttribute(global::System.Configuration.SettingsSerializeAs.Xml)]
    internal sealed class AppSettings : global::System.Configuration.ApplicationSettingsBase
    {
        public AppSettings()
        {
        }

        public override void Upgrade()
        {
            base.Upgrade();
            // Saving right after the upgrade writes the carried-over values at once, instead of
            // keeping them only in memory until a later Save.
            this.Save();
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        public DateTime AppListUpdated
        {
            get
            {
                DateTime? updated = (DateTime?)(this["AppListUpdated"]);
                return updated.HasValue ? updated.Value : DateTime.MinValue;
            }
            set
            {
                this["AppListUpdated"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        public ObservableCollection<AppDetails> AppList
        {
            get
            {
                if (this["AppList"] == null)
                {
                    // Storing the new collection back means later reads return this same instance,
                    // so items added to it are saved with the settings.
                    this["AppList"] = new ObservableCollection<AppDetails>();
                }
                return ((ObservableCollection<AppDetails>)(this["AppList"]));
            }
            set
            {
                this["AppList"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        public ProfileDetails GlobalSettings
        {
            get
            {
                // Unlike AppList, nothing replaces a missing value here.
                return ((ProfileDetails)(this["GlobalSettings"]));
            }
            set
            {
                this["GlobalSettings"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        public long ProfileSourceTimestamp
        {
            get { return ((long?)(this["ProfileSourceTimestamp"])).GetValueOrDefault(); }
            set { this["ProfileSourceTimestamp"] = value; }
        }
    }
}
