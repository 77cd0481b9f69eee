using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Replication.Transfer
{
    /// <summary>
    /// A replication of a machine to this Core from the given source Core.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class IncomingAgentReplicationEventDetailsInfo : EventDetailsInfo
    {
        public IncomingAgentReplicationEventDetailsInfo()
        {
        }

        public IncomingAgentReplicationEventDetailsInfo(Guid remoteMasterCoreId)
        {
            RemoteMasterCoreId = remoteMasterCoreId;
        }
    }
}
