namespace Tuner.Properties
{
    /// <summary>
    /// Strongly typed access to Resources.resx: strings, and the placeholder bitmaps lpt (tray
    /// icon) and ProfileIco.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Tuner.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static string MainTitle
        {
            get { return ResourceManager.GetString("MainTitle", resourceCulture); }
        }

        internal static string VersionTitle
        {
            get { return ResourceManager.GetString("VersionTitle", resourceCulture); }
        }

        internal static string GlobalSettings
        {
            get { return ResourceManager.GetString("GlobalSettings", resourceCulture); }
        }

        internal static string ErrorImportingProfiles
        {
            get { return ResourceManager.GetString("ErrorImportingProfiles", resourceCulture); }
        }

        internal static string HighCPUUsage
        {
            get { return ResourceManager.GetString("HighCPUUsage", resourceCulture); }
        }

        internal static string HighCPUUsage_Remedy
        {
            get { return ResourceManager.GetString("HighCPUUsage_Remedy", resourceCulture); }
        }

        internal static string MedCPUUsage
        {
            get { return ResourceManager.GetString("MedCPUUsage", resourceCulture); }
        }

        internal static string HighCoreUsage
        {
            get { return ResourceManager.GetString("HighCoreUsage", resourceCulture); }
        }

        internal static string HighCoreUsage_Remedy
        {
            get { return ResourceManager.GetString("HighCoreUsage_Remedy", resourceCulture); }
        }

        internal static string MedCoreUsage
        {
            get { return ResourceManager.GetString("MedCoreUsage", resourceCulture); }
        }

        internal static string HighMemUsage
        {
            get { return ResourceManager.GetString("HighMemUsage", resourceCulture); }
        }

        internal static string HighMemUsage_Remedy
        {
            get { return ResourceManager.GetString("HighMemUsage_Remedy", resourceCulture); }
        }

        internal static string MedMemUsage
        {
            get { return ResourceManager.GetString("MedMemUsage", resourceCulture); }
        }

        internal static string HighStorUsage
        {
            get { return ResourceManager.GetString("HighStorUsage", resourceCulture); }
        }

        internal static string HighStorUsage_Remedy
        {
            get { return ResourceManager.GetString("HighStorUsage_Remedy", resourceCulture); }
        }

        internal static string MedStorUsage
        {
            get { return ResourceManager.GetString("MedStorUsage", resourceCulture); }
        }

        internal static string HighGPUUsage
        {
            get { return ResourceManager.GetString("HighGPUUsage", resourceCulture); }
        }

        internal static string HighGPUUsage_Remedy
        {
            get { return ResourceManager.GetString("HighGPUUsage_Remedy", resourceCulture); }
        }

        internal static string MedGPUUsage
        {
            get { return ResourceManager.GetString("MedGPUUsage", resourceCulture); }
        }

        internal static string HighNetworkUsage
        {
            get { return ResourceManager.GetString("HighNetworkUsage", resourceCulture); }
        }

        internal static string HighNetworkUsage_Remedy
        {
            get { return ResourceManager.GetString("HighNetworkUsage_Remedy", resourceCulture); }
        }

        internal static string MedNetworkUsage
        {
            get { return ResourceManager.GetString("MedNetworkUsage", resourceCulture); }
        }

        internal static string Med_Remedy
        {
            get { return ResourceManager.GetString("Med_Remedy", resourceCulture); }
        }

        internal static string BIOSString
        {
            get { return ResourceManager.GetString("BIOSString", resourceCulture); }
        }

        internal static string MemoryString
        {
            get { return ResourceManager.GetString("MemoryString", resourceCulture); }
        }

        internal static string StorageString
        {
            get { return ResourceManager.GetString("StorageString", resourceCulture); }
        }

        internal static string DATE_FORMAT
        {
            get { return ResourceManager.GetString("DATE_FORMAT", resourceCulture); }
        }

        internal static string HDD
        {
            get { return ResourceManager.GetString("HDD", resourceCulture); }
        }

        internal static string SSD
        {
            get { return ResourceManager.GetString("SSD", resourceCulture); }
        }

        internal static string USB
        {
            get { return ResourceManager.GetString("USB", resourceCulture); }
        }

        internal static global::System.Drawing.Bitmap lpt
        {
            get { return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("lpt", resourceCulture))); }
        }

        internal static global::System.Drawing.Bitmap ProfileIco
        {
            get { return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("ProfileIco", resourceCulture))); }
        }
    }
}
