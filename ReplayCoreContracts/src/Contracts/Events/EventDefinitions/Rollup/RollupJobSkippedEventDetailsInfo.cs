/*
 * Serializable details for one skipped machine, kept in the inherited AgentIds and
 * AgentDisplayName.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Rollup
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class RollupJobSkippedEventDetailsInfo : EventDetailsInfo
    {
        public RollupJobSkippedEventDetailsInfo()
        {
        }

        public RollupJobSkippedEventDetailsInfo(Guid agentId, string agentDisplayName)
        {
            // This adds to AgentIds rather than assigning it, so AgentIds must already be non-null
            // here.
            AgentIds.Add(agentId);
            AgentDisplayName = agentDisplayName;
        }
    }
}
