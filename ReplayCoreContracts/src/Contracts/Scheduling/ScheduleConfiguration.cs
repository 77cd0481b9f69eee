using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Scheduling
{
    /// <summary>
    /// When a scheduled entry runs: the time of day (UTC) and whether it is paused.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/scheduling")]
    [KnownType(typeof(DailyScheduleConfiguration))]
    [KnownType(typeof(WeeklyScheduleConfiguration))]
    [KnownType(typeof(MonthlyScheduleConfiguration))]
    [KnownType(typeof(HourlyScheduleConfiguration))]
    public abstract class ScheduleConfiguration
    {
        [DataMember]
        public DateTime Time { get; set; }

        [DataMember]
        public bool IsPaused { get; set; }
    }
}
