/*
 * Serializable details for a failed start: a job name and a reason. The class declares no
 * constructor, so both values are set through properties.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Linq;

namespace Replay.Core.Contracts.Events.EventDefinitions.ScheduledArchives
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class ScheduledArchiveStartFailedEventDetailsInfo : EventDetailsInfo
    {
        [DataMember]
        public string JobName { get; set; }

        [DataMember]
        public string Reason { get; set; }
    }
}
