/*
 * Gathers hardware and OS details through WMI queries on a BackgroundWorker and publishes them as
 * one SystemData object. Initialize creates the instance, which becomes Instance, and starts the
 * worker. Progress goes to the listener, and when the work completes SystemData is set and raises
 * PropertyChanged. Each query section has its own try/catch, so a failing query leaves only its
 * own fields at their defaults and the later sections still run. Instance is null before
 * Initialize, and SystemData stays null until the worker completes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Management;
using System.Runtime.CompilerServices;
using Tuner.Common;
using Tuner.Properties;

namespace Tuner
{
    sealed class SystemInfo : INotifyPropertyChanged
    {
        const string BIOS_QUERY = "SELECT * FROM Win32_BIOS";
        const string MEM_QUERY = "SELECT * FROM Win32_PhysicalMemory";
        /// <summary>
        /// Drives reporting a Size of zero are left out of the query.
        /// </summary>
        const string STOR_QUERY = "SELECT * FROM Win32_DiskDrive WHERE Size > 0";
        const string CPU_QUERY = "SELECT * FROM Win32_Processor";
        /// <summary>
        /// Only physical Ethernet 802.3 adapters are listed.
        /// </summary>
        const string NET_QUERY = "SELECT Name, NetConnectionId FROM Win32_NetworkAdapter WHERE AdapterType='Ethernet 802.3' and PhysicalAdapter=True";
        const string GFX_QUERY = "SELECT * FROM Win32_VideoController";
        const string SYS_QUERY = "SELECT * FROM Win32_ComputerSystemProduct";
        const string OS_QUERY = "SELECT * FROM Win32_OperatingSystem";

        const string BIOS_VER = "SMBIOSBIOSVersion";
        const string MANU = "Manufacturer";
        const string REL_DATE = "ReleaseDate";
        /// <summary>
        /// Format of the first eight characters of the CIM datetime string that WMI returns in
        /// ReleaseDate.
        /// </summary>
        const string DATE_FORMAT = "yyyyMMdd";

        const string CAPACITY = "Capacity";

        const string ITYPE = "InterfaceType";
        const string SSD = "SSD";
        const string MODEL = "Model";
        const string USB = "USB";
        const string SIZE = "Size";

        const string DEVICE_ID = "DeviceID";

        const string NAME = "Name";

        const string NETCONNID = "NetConnectionID";

        const string GFXPROC = "Name";
        const string ADAPCOMPAT = "AdapterCompatibility";
        const string DRIVERVER = "DriverVersion";

        const string VENDOR = "Vendor";

        const string VERSION = "Version";

        SystemData _sysData;

        public SystemData SystemData
        {
            get => _sysData;
            set
            {
                this._sysData = value;
                NotifyPropertyChanged();
            }
        }

        #region Singleton

        static SystemInfo _instance;

        /// <summary>
        /// Refers to the most recently constructed instance, so each call to Initialize replaces
        /// it.
        /// </summary>
        public static SystemInfo Instance => _instance;

        SystemInfo()
        {
            _instance = this;
        }
        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        /// <summary>
        /// Set for one run of the worker and cleared after OnComplete, so the listener is told of
        /// completion once.
        /// </summary>
        SystemInfoListener _listener;
        
        void InitializeInstance(SystemInfoListener listener)
        {
            _listener = listener;

            // RunWorkerAsync returns at once and the work goes on after the using block ends.
            using (BackgroundWorker worker = new BackgroundWorker())
            {
                worker.WorkerReportsProgress = true;
                worker.WorkerSupportsCancellation = false;
                worker.DoWork += new DoWorkEventHandler(SystemData_WorkerThread);
                worker.RunWorkerCompleted += WorkerComplete;
                worker.ProgressChanged += Worker_ProgressChanged;
                worker.RunWorkerAsync();
            }
        }

        public static void Initialize(SystemInfoListener listener)
        {
            var instance = new SystemInfo();
            instance.InitializeInstance(listener);
        }

        /// <summary>
        /// BackgroundWorker raises ProgressChanged on the thread that started it when that thread
        /// has a synchronization context, such as the WPF dispatcher.
        /// </summary>
        void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            _listener.OnProgress(e.ProgressPercentage);
        }

        void WorkerComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            // Without a SystemData result, the listener is still notified and the property keeps
            // its earlier value.
            if (e.Result is SystemData sysData)
            {
                this.SystemData = sysData;
            }

            _listener.OnComplete();
            _listener = null;
        }

        void NotifyPropertyChanged([CallerMemberName]string propertyName="")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        void SystemData_WorkerThread(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;
            SystemData sysData = new SystemData();

            // BIOS, etc.
            try
            {
                using (ManagementObjectSearcher biosSearcher = new ManagementObjectSearcher(BIOS_QUERY))
                {
                    using (ManagementObjectCollection collection = biosSearcher.Get())
                    {
                        foreach (ManagementObject oReturn in collection)
                        {
                            // If WMI returns several BIOS objects, the last one's values are kept.
                            sysData.BIOS_Version = oReturn[BIOS_VER].ToString();
                            sysData.BIOS_Manufacturer = oReturn[MANU].ToString();
                            try
                            {
                                // A release date that cannot be parsed leaves BIOS_Date at
                                // DateTime.MinValue, and the version and manufacturer are still
                                // kept.
                                sysData.BIOS_Date = DateTime.ParseExact(oReturn[REL_DATE].ToString().Substring(0,8), DATE_FORMAT, null);
                            }
                            catch (Exception) { }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Progress goes up in steps of 12 after each section. The product section reports 100,
            // and the OS query runs after that.
            worker.ReportProgress(12);

            // Memory
            try
            {
                using (ManagementObjectSearcher memSearcher = new ManagementObjectSearcher(MEM_QUERY))
                {
                    using (ManagementObjectCollection collection = memSearcher.Get())
                    {
                        int total = 0;
                        int dimms = 0;
                        foreach (ManagementObject oReturn in collection)
                        {
                            dimms++;
                            // Each module is truncated to whole GiB before summing. Example:
                            // 8589934592 bytes / 1073741824 = 8, while a 512 MiB module adds 0.
                            ulong capBytes = Convert.ToUInt64(oReturn[CAPACITY].ToString());
                            total += (int)(capBytes / (1024 * 1024 * 1024));
                        }

                        // Both counts are assigned after the loop, so an exception on any module
                        // leaves DIMMs and total at zero.
                        sysData.Memory_DIMMS = dimms;
                        sysData.Memory_Total = total;
                    }
                } 
            }
            catch (Exception)
            {
            }
            worker.ReportProgress(24);

            // Storage
            try
            {
                using (ManagementObjectSearcher storSearcher = new ManagementObjectSearcher(STOR_QUERY))
                {
                    using (ManagementObjectCollection collection = storSearcher.Get())
                    {
                        var stor = new List<SystemStorage>();

                        foreach (ManagementObject oReturn in collection)
                        {
                            SystemStorage s = new SystemStorage();

                            string iface = oReturn[ITYPE].ToString().ToUpper();
                            // The type is SSD when the upper-cased model contains "SSD", and HDD
                            // otherwise. A USB interface overrides either one.
                            s.Type = (oReturn[MODEL].ToString().ToUpper().IndexOf(SSD) >= 0) ? Resources.SSD : Resources.HDD;
                            if (iface == USB)
                                s.Type = Resources.USB;
                            // The size is truncated to whole GiB. Example: 500107862016 bytes /
                            // 1073741824 = 465.76, stored as 465.
                            s.Size = (int)(Convert.ToUInt64(oReturn[SIZE].ToString()) / (1024 * 1024 * 1024));
                            stor.Add(s);
                        }

                        sysData.Storage = stor;
                    }
                }
            }
            catch (Exception)
            {
            }
            worker.ReportProgress(36);

            // Processor(s)
            try
            {
                using (ManagementObjectSearcher cpuSearcher = new ManagementObjectSearcher(CPU_QUERY))
                {
                    using (ManagementObjectCollection collection = cpuSearcher.Get())
                    {
                        var cpus = new List<SystemProcessor>();

                        foreach (ManagementObject oReturn in collection)
                        {
                            // A processor whose DeviceID or Name is null throws, and that discards
                            // the whole processor list.
                            var cpu = new SystemProcessor()
                            { 
                                Id = oReturn[DEVICE_ID].ToString(),
                                Name = oReturn[NAME].ToString()
                            };
                            cpus.Add(cpu);
                        }

                        sysData.Processors = cpus;
                    }
                }
            }
            catch (Exception)
            {
            }
            worker.ReportProgress(48);


            // Network
            try
            {
                using (ManagementObjectSearcher netSearcher = new ManagementObjectSearcher(NET_QUERY))
                {
                    using (ManagementObjectCollection collection = netSearcher.Get())
                    {
                        var networks = new List<SystemNetwork>();

                        foreach (ManagementObject oReturn in collection)
                        {
                            var net = new SystemNetwork()
                            {
                                Name =oReturn[NAME].ToString(),
                                Id = oReturn[NETCONNID].ToString()
                            };
                            networks.Add(net);
                        }

                        sysData.Network = networks;
                    }
                }
            }
            catch (Exception)
            {
            }
            worker.ReportProgress(60);

            // Graphics
            try
            {
                using (ManagementObjectSearcher gfxSearcher = new ManagementObjectSearcher(GFX_QUERY))
                {
                    using (ManagementObjectCollection collection = gfxSearcher.Get())
                    {
                        if (collection != null)
                        {
                            var graphics = new List<SystemGraphic>();

                            foreach (ManagementObject oReturn in collection)
                            {
                                var g = new SystemGraphic()
                                {
                                    Name = oReturn[GFXPROC] as string,
                                    Manufacturer = oReturn[ADAPCOMPAT] as string,
                                    Driver_Version = oReturn[DRIVERVER] as string
                                };

                                graphics.Add(g);
                            }

                            sysData.Graphics = graphics;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            worker.ReportProgress(72);

            // Product
            try
            {
                using (ManagementObjectSearcher sysSearcher = new ManagementObjectSearcher(SYS_QUERY))
                {
                    using (ManagementObjectCollection collection = sysSearcher.Get())
                    {
                        if (collection != null)
                        {
                            foreach (ManagementObject oReturn in collection)
                            {
                                // Version is stored as the model and Name as the MTM. With several
                                // product objects, the last one wins.
                                sysData.System_Model = oReturn[VERSION].ToString();
                                sysData.System_MTM = oReturn[NAME].ToString();
                                sysData.System_Manufacturer = oReturn[VENDOR].ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            worker.ReportProgress(100);

            // OS
            try
            {
                using (ManagementObjectSearcher osSearcher = new ManagementObjectSearcher(OS_QUERY))
                {
                    using (ManagementObjectCollection collection = osSearcher.Get())
                    {
                        if (collection != null)
                        {
                            foreach (ManagementObject oReturn in collection)
                            {
                                sysData.OperationSystem_Version = oReturn[VERSION].ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Fields whose sections failed keep their defaults: null strings and lists, zero
            // counts, DateTime.MinValue.
            e.Result = sysData;
        }        
    }

    /// <summary>
    /// Plain container filled once by the worker. Only Processors raises change notifications; the
    /// other properties are set before the object is published.
    /// </summary>
    public class SystemData : INotifyPropertyChanged
    {
        #region Data
        public string System_Model { get; set; }
        public string System_MTM { get; set; }
        public string System_Manufacturer { get; set; }
        public string OperationSystem_Version { get; set; }
        public string BIOS_Version { get; set; }
        public string BIOS_Manufacturer { get; set; }
        public DateTime BIOS_Date { get; set; }

        public string BIOS_String
        {
            get
            {
                string bios = string.Format(Resources.BIOSString, BIOS_Manufacturer, BIOS_Version);
                // Appends a space and the BIOS date formatted with the DATE_FORMAT resource. An
                // unparsed date comes out as DateTime.MinValue.
                bios += ' ' + BIOS_Date.ToString(Resources.DATE_FORMAT);

                return bios;
            }
        }

        public int Memory_DIMMS { get; set; }
        public int Memory_Total { get; set; }

        /// <summary>
        /// Formats the module count and total GiB with the MemoryString resource.
        /// </summary>
        public string Memory_String => string.Format(Resources.MemoryString, Memory_DIMMS, Memory_Total);

        public List<SystemStorage> Storage { get; set; }

        public List<SystemNetwork> Network { get; set; }
        
        public List<SystemGraphic> Graphics { get; set; }

        public List<SystemProcessor> Processors 
        {
            get => _procs;
            set
            {
                // Notifies only when a different list instance is assigned; adding items to the
                // current list raises nothing.
                if (value != _procs)
                {
                    _procs = value;
                    OnPropertyChanged(nameof(Processors));
                }
            }
        }
        #endregion
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // Copies the handler into a local before invoking it, so a subscriber removed at the
            // same moment cannot cause a null call.
            if (PropertyChanged is PropertyChangedEventHandler handler)
            {
                PropertyChangedEventArgs args = new PropertyChangedEventArgs(propertyName);
                handler(this, args);
            }
        }
        #endregion

        /// <summary>
        /// Starts as an empty list, so Processors is never null unless null is assigned.
        /// </summary>
        List<SystemProcessor> _procs = new List<SystemProcessor>();
    }
}
