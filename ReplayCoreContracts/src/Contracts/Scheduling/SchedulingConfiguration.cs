using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Scheduling
{
    /// <summary>
    /// An entry run by a scheduling service: its id, name and schedule.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/scheduling")]
    public abstract class SchedulingConfiguration
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string ConfigurationName { get; set; }

        [DataMember]
        public ScheduleConfiguration ScheduleConfiguration { get; set; }
    }
}
