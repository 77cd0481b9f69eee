/*
 * Serializable details for a skipped recovery point attachability check: the recovery point name,
 * the reason text and the one agent it concerns.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Events.EventDefinitions.Attachability.RecoveryPoint
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class RecoveryPointAttachabilitySkippedEventDetailsInfo : EventDetailsInfo
    {
        /// <summary>
        /// Leaves every property unset; reading AgentIds later still yields an empty collection
        /// through the base class's lazy getter.
        /// </summary>
        public RecoveryPointAttachabilitySkippedEventDetailsInfo()
        {
        }

        public RecoveryPointAttachabilitySkippedEventDetailsInfo(string recoveryPointName, Guid agentId, string reason)
        {
            RecoveryPointName = recoveryPointName;
            // Assigns a new collection holding just this agent instead of adding to the lazily
            // created one.
            AgentIds = new AgentIdsCollection { agentId };
            Reason = reason;
        }

        [DataMember]
        public string RecoveryPointName { get; set; }

        [DataMember]
        public string Reason { get; set; }
    }
}
