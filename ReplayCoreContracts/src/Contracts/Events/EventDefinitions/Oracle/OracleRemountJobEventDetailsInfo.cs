/*
 * Holds the details shared by the Oracle remount job events. The constructor's agentId text is
 * stored in the serialized AgentIdText property, not in the inherited AgentIds. The parameterless
 * constructor leaves it null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Events.EventDefinitions.Oracle
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class OracleRemountJobEventDetailsInfo : EventDetailsInfo
    {
        public OracleRemountJobEventDetailsInfo()
        {
        }

        public OracleRemountJobEventDetailsInfo(string agentId)
        {
            AgentIdText = agentId;
        }

        [DataMember]
        public string AgentIdText { get; set; }
    }
}
