/*
 * Describes replication time windows in three groups (every day, chosen weekdays and chosen
 * weekend days), each with its own enabled flag and its own start and end times.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "replicationSchedule", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicationSchedule
    {
        [DataMember(Name = "everydayEnabled")]
        public bool EverydayEnabled { get; set; }

        /// <summary>
        /// Null until set, since the class creates none of its durations.
        /// </summary>
        [DataMember(Name = "everydayDuration")]
        public ReplicationScheduleDuration EverydayDuration { get; set; }

        [DataMember(Name = "weekdaysEnabled")]
        public bool WeekdaysEnabled { get; set; }

        /// <summary>
        /// Neither day list is created by the class, so both are null until set, and code reading
        /// them has to allow for null as well as empty.
        /// </summary>
        [DataMember(Name = "weekdays")]
        public List<DayOfWeek> Weekdays { get; set; }

        [DataMember(Name = "weekdaysDuration")]
        public ReplicationScheduleDuration WeekdaysDuration { get; set; }

        [DataMember(Name = "weekendsEnabled")]
        public bool WeekendsEnabled { get; set; }

        /// <summary>
        /// A DayOfWeek list like Weekdays; nothing in the class stops the same day from appearing
        /// in both lists.
        /// </summary>
        [DataMember(Name = "weekendDays")]
        public List<DayOfWeek> WeekendDays { get; set; }

        [DataMember(Name = "weekendsDuration")]
        public ReplicationScheduleDuration WeekendsDuration { get; set; }
    }
}
