/*
 * Holds the details of a skipped nightly Oracle integrity check. The constructor records one agent
 * id in the inherited AgentIds and the display name in the inherited AgentDisplayName. Reason is
 * the only member this class serializes itself.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Oracle
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class NightlyOracleIntegrityCheckSkippedEventDetailsInfo : EventDetailsInfo
    {
        public NightlyOracleIntegrityCheckSkippedEventDetailsInfo()
        {
        }

        public NightlyOracleIntegrityCheckSkippedEventDetailsInfo(Guid agentId, string reason, string agentDisplayName)
        {
            // Appends to the inherited AgentIds collection rather than assigning a new one.
            AgentIds.Add(agentId);
            Reason = reason;
            AgentDisplayName = agentDisplayName;
        }

        [DataMember]
        public string Reason { get; set; }
    }
}
