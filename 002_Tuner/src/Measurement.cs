/*
 * Holds one sample row: a value of one measurement type for one app or for the whole system, plus
 * analytics values that are kept out of the EF mapping.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Tuner
{
    class Measurement
    {
        public long ID { get; set; }
        public string AppName { get; set; }
        /// <summary>
        /// 1 marks a whole-system sample and 0 a per-app one, matching the IsSystem filters in the
        /// queries and views.
        /// </summary>
        public long IsSystem { get; set; }
        public double Value { get; set; }
        public double MaxValue { get; set; }
        public DateTime CreatedAt { get; set; }
        public long TypeId { get; set; }
        public MeasurementType Type { get; set; }
        public string GpuName { get; set; }

        // Precomputed analytics values
        [NotMapped] public double? MovingAvg_1Hour { get; set; }
        [NotMapped] public double? MovingAvg_1Day { get; set; }
        [NotMapped] public double? AvgCPU_Usage { get; set; }
        [NotMapped] public double? MaxCPU_Usage { get; set; }
        [NotMapped] public double? AvgGPU_Usage { get; set; }
        [NotMapped] public double? MaxGPU_Usage { get; set; }
        [NotMapped] public double? AvgMemory_Usage { get; set; }
        [NotMapped] public double? MaxMemory_Usage { get; set; }

        /// <summary>
        /// Defaults to the current UTC time, matching the UTC reads set on the connection.
        /// </summary>
        public Measurement() => CreatedAt = DateTime.UtcNow;
    }
}
