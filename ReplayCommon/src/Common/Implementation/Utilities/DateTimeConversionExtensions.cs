using System;

namespace Replay.Common.Implementation.Utilities
{
    /// <summary>
    /// Conversions of stored UTC times for display.
    /// </summary>
    public static class DateTimeConversionExtensions
    {
        /// <summary>
        /// The local time of a UTC time; a time of unspecified kind is taken as UTC (as the repositories store them).
        /// </summary>
        public static DateTime UtcToLocal(this DateTime utcDateTime)
        {
            if (utcDateTime.Kind == DateTimeKind.Local)
            {
                return utcDateTime;
            }

            return DateTime.SpecifyKind(utcDateTime, DateTimeKind.Utc).ToLocalTime();
        }
    }
}
