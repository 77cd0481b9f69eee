/*
 * Adds to the shared time and pause flag the weekday of the run.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Scheduling
{
    [DataContract(Namespace = "http://replay.com/scheduling")]
    public class WeeklyScheduleConfiguration : ScheduleConfiguration
    {
        /// <summary>
        /// Uses System.DayOfWeek, which starts at Sunday = 0.
        /// </summary>
        [DataMember]
        public DayOfWeek DayOfWeek { get; set; }
    }
}
