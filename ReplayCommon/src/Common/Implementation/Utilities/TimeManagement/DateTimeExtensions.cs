using System;

namespace Replay.Common.Implementation.Utilities.TimeManagement
{
    /// <summary>
    /// Copies of a time with one part changed; the kind of the time is kept.
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>
        /// The same day at the given time of day (below 24 hours).
        /// </summary>
        public static DateTime ChangeTimeOfDay(this DateTime dateTime, TimeSpan timeOfDay)
        {
            if (timeOfDay < TimeSpan.Zero || timeOfDay.TotalHours >= 24)
            {
                throw new ArgumentOutOfRangeException("timeOfDay");
            }
            return new DateTime(dateTime.Date.Ticks + timeOfDay.Ticks, dateTime.Kind);
        }

        /// <summary>
        /// The same month and time of day on the given day; the day must exist in that month.
        /// </summary>
        public static DateTime ChangeDayOfMonth(this DateTime dateTime, int dayOfMonth)
        {
            if (dayOfMonth < 1 || dayOfMonth > DateTime.DaysInMonth(dateTime.Year, dateTime.Month))
            {
                throw new ArgumentOutOfRangeException("dayOfMonth");
            }
            return new DateTime(dateTime.Year, dateTime.Month, dayOfMonth, 0, 0, 0, dateTime.Kind).Add(dateTime.TimeOfDay);
        }

        /// <summary>
        /// How many days from this day of the week to the next given one: 0 for the same day,
        /// for example 5 from Wednesday to Monday.
        /// </summary>
        public static int NumberOfDaysTo(this DayOfWeek from, DayOfWeek to)
        {
            return ((int)to - (int)from + 7) % 7;
        }
    }
}
