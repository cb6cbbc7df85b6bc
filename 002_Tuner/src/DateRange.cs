using System;

namespace Tuner
{
    /// <summary>
    /// A start and end date picked on the Logs page; the report queries read both bounds through
    /// EnsureUtc, because measurements are stored in UTC.
    /// </summary>
    public class DateRange
    {
        public DateTime StartDate { get; }
        public DateTime EndDate { get; }

        public DateRange(DateTime startDate, DateTime endDate)
        {
            StartDate = startDate;
            EndDate = endDate;
        }

        /// <summary>
        /// A UTC value is kept; a local or unspecified one is taken as local time and converted.
        /// DateTime.MinValue (no date picked) stays at the start of the calendar.
        /// </summary>
        public static DateTime EnsureUtc(DateTime value)
        {
            if (value.Kind == DateTimeKind.Utc) return value;
            return value.ToUniversalTime();
        }
    }
}
