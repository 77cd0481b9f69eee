/*
 * Data contract for a master Core's request to add machines to replication on another Core. It
 * gives the master's id, the requested machines, a paused flag and an optional seed-drive copy
 * job.
 */
using System;
using Replay.Core.Contracts.Backup;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Contracts.Replication.Pairing
{
    [Serializable]
    [DataContract(Name = "addAgentsRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AddAgentsRequest
    {
        /// <summary>
        /// A new request has a list to which the requested machines are added.
        /// </summary>
        public AddAgentsRequest()
        {
            // Only RequestedAgents is created here. Agents, a separate list of
            // ReplicatedAgentInfo, stays null until it is assigned.
            RequestedAgents = new ReplicatedAgentByRequestCollection();
        }

        [DataMember(Name = "masterCoreId")]
        public Guid MasterCoreId { get; set; }


        [DataMember(Name = "requestedAgents")]
        public ReplicatedAgentByRequestCollection RequestedAgents { get; set; }

        [DataMember(Name = "isPaused")]
        public bool IsPaused { get; set; }

        [DataMember(Name = "agents")]
        public List<ReplicatedAgentInfo> Agents { get; set; }

        /// <summary>
        /// Null unless set, since no constructor creates it.
        /// </summary>
        [DataMember(Name = "copySeedDriveJobRequest")]
        public BackupJobRequest CopySeedDriveJobRequest { get; set; }
    }
}
