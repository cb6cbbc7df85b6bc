using System;
using Tuner.Models;

namespace Tuner.Events
{
    /// <summary>
    /// Carries a new alert, created and time-stamped when the arguments are made.
    /// </summary>
    public class AlertEventArgs : EventArgs
    {
        public Alert Alert { get; }

        public AlertEventArgs(string name, string remedy, AlertSeverity severity)
        {
            Alert = new Alert { Name = name, Remedy = remedy, Severity = severity };
        }
    }
}
