/*
 * Holds the start and end of one schedule window as DateTime values; nothing in the class relates
 * the two values to each other.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "replicationScheduleDuration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicationScheduleDuration
    {
        [DataMember(Name = "startTime")]
        public DateTime StartTime { get; set; }

        [DataMember(Name = "endTime")]
        public DateTime EndTime { get; set; }
    }
}
