/*
 * Data contract for a master Core's demand that machines be added to replication. It gives the
 * master's id, the demanded machines, a paused flag and an optional seed-drive copy job.
 */
using System;
using Replay.Core.Contracts.Backup;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Contracts.Replication.Pairing
{
    [Serializable]
    [DataContract(Name = "addAgentsDemand", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AddAgentsDemand
    {
        /// <summary>
        /// A new demand has a list to which the demanded machines are added.
        /// </summary>
        public AddAgentsDemand()
        {
            // Only DemandedAgents is created here. Agents stays null until it is assigned.
            DemandedAgents = new ReplicatedAgentByDemandCollection();
        }

        [DataMember(Name = "masterCoreId")]
        public Guid MasterCoreId { get; set; }


        [DataMember(Name = "demandedAgents")]
        public ReplicatedAgentByDemandCollection DemandedAgents { get; set; }

        [DataMember(Name = "isPaused")]
        public bool IsPaused { get; set; }

        /// <summary>
        /// Holds the same element type as DemandedAgents but in a plain list; this type sets the
        /// two separately.
        /// </summary>
        [DataMember(Name = "agents")]
        public List<ReplicatedAgentByDemand> Agents { get; set; }

        [DataMember(Name = "copySeedDriveJobRequest")]
        public BackupJobRequest CopySeedDriveJobRequest { get; set; }
    }
}
