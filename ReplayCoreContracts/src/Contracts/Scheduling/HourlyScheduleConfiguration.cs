using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Scheduling
{
    /// <summary>
    /// Runs every Interval (whole hours), starting at Time.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/scheduling")]
    public class HourlyScheduleConfiguration : ScheduleConfiguration
    {
        [DataMember]
        public TimeSpan Interval { get; set; }
    }
}
