/*
 * Serializable details for a skipped log truncation: the agent, the reason for the skip, and the
 * same volume, target and warning strings as the general truncation details.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Events.EventDefinitions.LogTruncation
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class AgentLogTruncationSkippedDetailsInfo : EventDetailsInfo
    {
        public AgentLogTruncationSkippedDetailsInfo()
        {
        }

        public AgentLogTruncationSkippedDetailsInfo(Guid agentId, string reason)
        {
            // A fresh collection holding only this agent replaces AgentIds; the volume, target and
            // warning strings stay null until they are set.
            AgentIds = new AgentIdsCollection { agentId };
            Reason = reason;
        }

        [DataMember]
        public string Reason { get; set; }

        [DataMember]
        public string VolumeNames { get; set; }

        [DataMember]
        public string LogTruncationTargets { get; set; }

        [DataMember]
        public string WarningMessage { get; set; }
    }
}
