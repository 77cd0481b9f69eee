/*
 * Event details with one serialized member: the ServiceState reported by the core-service state
 * event.
 */
using System.Runtime.Serialization;
using Replay.Core.Contracts.Diagnostics;

namespace Replay.Core.Contracts.Events.EventDefinitions.ServerLogs
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class CoreServiceStateDetailsInfo : EventDetailsInfo
    {
        [DataMember]
        public ServiceState State { get; set; }
    }
}
