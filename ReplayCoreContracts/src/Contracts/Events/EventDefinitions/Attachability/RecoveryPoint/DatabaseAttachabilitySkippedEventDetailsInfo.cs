/*
 * Details of a skipped database attachability check: the database, instance and recovery point
 * names and the reason, all serialized, plus the agent id kept in the inherited AgentIds list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Events.EventDefinitions.Attachability.RecoveryPoint
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class DatabaseAttachabilitySkippedEventDetailsInfo : EventDetailsInfo
    {
        public DatabaseAttachabilitySkippedEventDetailsInfo()
        {
        }

        public DatabaseAttachabilitySkippedEventDetailsInfo(string databaseName, string instanceName, string recoveryPointName, Guid agentId, string reason)
        {
            DatabaseName = databaseName;
            InstanceName = instanceName;
            RecoveryPointName = recoveryPointName;
            // The single agent id becomes a new one-item collection, replacing any earlier list.
            // The parameterless constructor leaves AgentIds untouched.
            AgentIds = new AgentIdsCollection { agentId };
            Reason = reason;
        }

        [DataMember]
        public string DatabaseName { get; set; }

        [DataMember]
        public string InstanceName { get; set; }

        [DataMember]
        public string RecoveryPointName { get; set; }

        [DataMember]
        public string Reason { get; set; }
    }
}
