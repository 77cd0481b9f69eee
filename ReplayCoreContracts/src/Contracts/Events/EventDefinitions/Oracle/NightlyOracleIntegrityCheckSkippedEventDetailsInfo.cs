using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Events.EventDefinitions.Oracle
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class NightlyOracleIntegrityCheckSkippedEventDetailsInfo : EventDetailsInfo
    {
        public NightlyOracleIntegrityCheckSkippedEventDetailsInfo()
        {
        }

        public NightlyOracleIntegrityCheckSkippedEventDetailsInfo(IProtectedAgent agent, string reason, string agentDisplayName)
        {
            Agent = agent;
            Reason = reason;
            AgentDisplayName = agentDisplayName;
        }

        [DataMember]
        public IProtectedAgent Agent { get; set; }

        [DataMember]
        public string Reason { get; set; }
    }
}
