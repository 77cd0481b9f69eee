using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Replication.Transfer
{
    /// <summary>
    /// A replication of a machine from this Core to the given target Core.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class OutgoingAgentReplicationEventDetailsInfo : EventDetailsInfo
    {
        public OutgoingAgentReplicationEventDetailsInfo()
        {
        }

        public OutgoingAgentReplicationEventDetailsInfo(Guid remoteSlaveCoreId)
        {
            RemoteSlaveCoreId = remoteSlaveCoreId;
        }
    }
}
