/*
 * Serializable metadata-event details whose only content is the machine's agent id, which the
 * one-argument constructor adds to the inherited AgentIds.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Metadata
{
    /// <summary>
    /// The machine whose metadata an event concerns.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class MetadataEventDetailsInfo : EventDetailsInfo
    {
        public MetadataEventDetailsInfo()
        {
        }

        public MetadataEventDetailsInfo(Guid agentId)
        {
            AgentIds.Add(agentId);
        }
    }
}
