using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Tuner.Settings;

namespace Tuner
{
    /// <summary>
    /// Profile data class
    /// </summary>
    [System.Serializable()]
    public class Profiles
    {
        /// <summary>
        /// Create new instance
        /// </summary>
        public Profiles()
        {
            // Starts with an empty list so AddApplication works before any XML is loaded.
            Applications = new List<AppDetails>();
        } 
        
        /// <summary>
        /// Contains the list of apps
        /// </summary>
        [XmlElement("Apps")]
        public List<AppDetails> Applications { get; set; }

        /// <summary>
        /// Timestamp used to check whether profile source 
        /// has changed since last access
        /// </summary>
        [XmlAttribute("timestamp")]
        public long Timestamp { get; set; }

        /// <summary>
        /// Indicates where profile was loaded from
        /// </summary>
        [XmlAttribute("source")]
        public string Source { get; set; }

        /// <summary>
        /// Contains global settings that don't apply to any specific app
        /// </summary>
        [XmlElement("Global")]
        public ProfileDetails GlobalProfile { get; set; }

        /// <summary>
        /// Returns the apps wrapped as editable entries
        /// </summary>
        public ObservableCollection<IMutableAppDetails> GetMutableAppList()
        {
            ObservableCollection<IMutableAppDetails> list = new ObservableCollection<IMutableAppDetails>();
            foreach (AppDetails app in Applications)
            {
                // Each app is wrapped, so edits go through the wrapper rather than the stored
                // list.
                list.Add(new MutableAppDetails(app));
            }
            return list;
        }

        /// <summary>
        /// Adds an edited app to the list of apps
        /// </summary>
        public void AddApplication(IMutableAppDetails app)
        {
            // The argument must be a MutableAppDetails; any other IMutableAppDetails throws
            // InvalidCastException. Applications must not be null, which deserialization or the
            // setter could cause.
            Applications.Add((AppDetails)(MutableAppDetails)app);
        }
    }
}
