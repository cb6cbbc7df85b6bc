using System;
using System.ComponentModel.DataAnnotations;

namespace Tuner.Models
{
    /// <summary>
    /// One raised alert, a row of the Alert table. CreatedAt is UTC, like the measurements.
    /// </summary>
    public class Alert
    {
        public long ID { get; set; }
        [Required]
        public string Name { get; set; }
        public string Remedy { get; set; }
        public DateTime CreatedAt { get; set; }
        public AlertSeverity Severity { get; set; }

        public Alert() => CreatedAt = DateTime.UtcNow;
    }
}
