/*
 * Hosts LPTFunctions as a Windows service. OnStart opens a WCF host at the configured address,
 * falling back to a localhost default, and OnStop closes the host and then stops the optimizer.
 */
using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceProcess;

namespace LPTService
{
    /// <summary>
    /// The Windows service: serves ILPTFunctions over BasicHttpBinding at the address in App.config.
    /// </summary>
    public class LPTWindowsService : ServiceBase
    {
        private ServiceHost _host;

        public LPTWindowsService()
        {
            ServiceName = "LPTService";
        }

        protected override void OnStart(string[] args)
        {
            // The default applies only when App.config has no ServiceAddress key.
            var address = ConfigurationManager.AppSettings["ServiceAddress"] ?? "http://localhost:8733/LPTService";
            _host = new ServiceHost(typeof(LPTFunctions));
            _host.AddServiceEndpoint(typeof(ILPTFunctions), new BasicHttpBinding(), new Uri(address));
            _host.Open();
        }

        protected override void OnStop()
        {
            // The null check covers a stop after a start that failed before the host was made.
            _host?.Close();
            _host = null;
            // The host is closed first, so no new calls reach the optimizer while it stops.
            ProcessOptimizer.GetInstance().Stop();
        }
    }

    internal static class Program
    {
        private static void Main()
        {
            ServiceBase.Run(new LPTWindowsService());
        }
    }
}
