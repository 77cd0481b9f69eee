/*
 * Holds one replicated machine's settings for one target Core: its pairing state, whether
 * replication is paused, and the times of its last replicated and last seeded recovery points. The
 * wire uses the camelCase DataMember names and a fixed XML namespace, so renaming the properties
 * does not change the data.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication.Pairing;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "agentRemoteSlaveCoreSetting", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentRemoteSlaveCoreSetting
    {
        [DataMember(Name = "remoteSlaveCoreId")]
        public Guid RemoteSlaveCoreId { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "agentPairingState")]
        public ReplicationPairingState AgentPairingState { get; set; }

        [DataMember(Name = "pauseReplication")]
        public bool PauseReplication { get; set; }


        /// <summary>
        /// Not nullable, so it holds DateTime.MinValue when it was never set.
        /// </summary>
        [DataMember(Name = "lastReplicatedRecoveryPointTimestamp")]
        public DateTime LastReplicatedRecoveryPointTimestamp { get; set; }

        /// <summary>
        /// Null when it has no value, unlike the replicated timestamp above.
        /// </summary>
        [DataMember(Name = "lastSeededRecoveryPointTimestamp")]
        public DateTime? LastSeededRecoveryPointTimestamp { get; set; }
    }
}
