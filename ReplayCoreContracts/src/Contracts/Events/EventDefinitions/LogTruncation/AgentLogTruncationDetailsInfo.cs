/*
 * Serializable details for log truncation events on one agent, with the volumes, truncation
 * targets and a warning message kept as free-form strings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Events.EventDefinitions.LogTruncation
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class AgentLogTruncationDetailsInfo : EventDetailsInfo
    {
        public AgentLogTruncationDetailsInfo()
        {
        }

        public AgentLogTruncationDetailsInfo(Guid agentId)
        {
            // Replaces AgentIds with a new collection holding only this agent, rather than adding
            // to an existing one.
            AgentIds = new AgentIdsCollection { agentId };
        }

        [DataMember]
        public string VolumeNames { get; set; }

        [DataMember]
        public string LogTruncationTargets { get; set; }

        [DataMember]
        public string WarningMessage { get; set; }
    }
}
