using System.IO;
using System.Xml.Serialization;

namespace Tuner
{
    /// <summary>
    /// Reads a profile file (the Profiles XML that the profile export writes, e.g. an .lpp file).
    /// A missing or malformed file throws.
    /// </summary>
    public static class ProfileReader
    {
        public static Profiles ReadProfiles(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                Profiles profiles = (Profiles)new XmlSerializer(typeof(Profiles)).Deserialize(stream);
                if (profiles != null)
                {
                    profiles.Source = path;
                }
                return profiles;
            }
        }
    }
}
