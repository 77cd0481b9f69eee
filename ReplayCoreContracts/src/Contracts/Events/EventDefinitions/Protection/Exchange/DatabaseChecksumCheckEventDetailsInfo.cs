/*
 * Holds the details of per-database checksum check events. The database path, recovery point name
 * and failed pages are serialized strings declared here. The agent and job ids go into inherited
 * members. FailedPages is not set by any constructor, so it stays null until a caller assigns it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Exchange
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class DatabaseChecksumCheckEventDetailsInfo : EventDetailsInfo
    {
        public DatabaseChecksumCheckEventDetailsInfo()
        {
        }

        public DatabaseChecksumCheckEventDetailsInfo(string databasePath, string recoveryPointName, Guid agentId, Guid jobId)
        {
            DatabasePath = databasePath;
            RecoveryPointName = recoveryPointName;
            // Replaces the inherited AgentIds with a new collection that holds only this agent.
            AgentIds = new AgentIdsCollection { agentId };
            JobId = jobId;
        }

        [DataMember]
        public string DatabasePath { get; set; }

        [DataMember]
        public string RecoveryPointName { get; set; }

        /// <summary>
        /// One line for each page whose checksum does not match.
        /// </summary>
        [DataMember]
        public string FailedPages { get; set; }
    }
}
