using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Scheduling
{
    /// <summary>
    /// Runs every Interval hours, starting at Time.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/scheduling")]
    public class HourlyScheduleConfiguration : ScheduleConfiguration
    {
        [DataMember]
        public int Interval { get; set; }
    }
}
