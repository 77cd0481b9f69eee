using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Replication.Configuration
{
    /// <summary>
    /// A replicated machine, by id or by display name, and the remote Core it is replicated with.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class AgentReplicationEventDetailsInfo : EventDetailsInfo
    {
        public AgentReplicationEventDetailsInfo()
        {
        }

        public AgentReplicationEventDetailsInfo(Guid agentId)
        {
            AgentIds.Add(agentId);
        }

        public AgentReplicationEventDetailsInfo(string agentDisplayName)
        {
            AgentDisplayName = agentDisplayName;
        }

        public AgentReplicationEventDetailsInfo(Guid agentId, Guid coreId)
            : this(agentId)
        {
            CoreId = coreId;
        }

        /// <summary>
        /// The remote Core the machine is replicated with, when known.
        /// </summary>
        [DataMember]
        public Guid? CoreId { get; set; }

        [DataMember]
        public string DisplayName { get; set; }
    }
}
