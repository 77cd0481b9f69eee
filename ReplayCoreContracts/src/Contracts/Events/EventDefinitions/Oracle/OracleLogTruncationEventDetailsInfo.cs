/*
 * Holds the details shared by the Oracle log truncation events. The agent is held as a serialized
 * string in AgentId, not as a Guid in the inherited AgentIds. The parameterless constructor leaves
 * AgentId null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Events.EventDefinitions.Oracle
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class OracleLogTruncationEventDetailsInfo : EventDetailsInfo
    {
        public OracleLogTruncationEventDetailsInfo()
        {
        }

        public OracleLogTruncationEventDetailsInfo(string agentId)
        {
            AgentId = agentId;
        }

        [DataMember]
        public string AgentId { get; set; }
    }
}
