/*
 * A short per-machine record used in ReplicationCoreSummaryInfo: the machine id, its pairing state
 * and two pause flags.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Pairing;

namespace Replay.Core.Contracts.Replication.Status
{
    [Serializable]
    [DataContract(Name = "remoteCoreAgentInfoSummary", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RemoteCoreAgentInfoSummary
    {
        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "pairingState")]
        public ReplicationPairingState PairingState { get; set; }

        /// <summary>
        /// PauseReplication and RemotePauseReplication are separate members, so the local and
        /// remote pause settings can disagree and each has to be read on its own.
        /// </summary>
        [DataMember(Name = "pauseReplication")]
        public bool PauseReplication { get; set; }

        [DataMember(Name = "remotePauseReplication")]
        public bool RemotePauseReplication { get; set; }

        /// <summary>
        /// A plain bool, so an unset value reads as false.
        /// </summary>
        [DataMember(Name = "isReplicationAvailable")]
        public bool IsReplicationAvailable { get; set; }
    }
}
