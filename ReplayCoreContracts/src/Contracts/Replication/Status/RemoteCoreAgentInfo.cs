/*
 * Extends RemoteCoreAgentInfoStatus with one replicated machine's state as seen across Cores: the
 * last replicated and last seeded recovery point times, the remote Core id, two availability
 * flags, the agent type, a failover flag and the current job.
 */
using System;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Agents;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Pairing;

namespace Replay.Core.Contracts.Replication.Status
{
    [Serializable]
    [DataContract(Name = "remoteCoreAgentInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RemoteCoreAgentInfo : RemoteCoreAgentInfoStatus
    {

        /// <summary>
        /// Nullable, so it can carry no timestamp at all, unlike the plain DateTime fields
        /// elsewhere, which default to DateTime.MinValue.
        /// </summary>
        [DataMember(Name = "lastReplicatedRecoveryPointTimestamp")]
        public DateTime? LastReplicatedRecoveryPointTimestamp { get; set; }

        [DataMember(Name = "remoteCoreId")]
        public Guid RemoteCoreId { get; set; }

        /// <summary>
        /// Separate from IsOutgoingReplicationAvailable, so each can be set without the other.
        /// </summary>
        [DataMember(Name = "isReplicationAvailable")]
        public bool IsReplicationAvailable { get; set; }

        [DataMember(Name = "agentType")]
        public AgentType AgentType { get; set; }

        [DataMember(Name = "canBeFailover")]
        public bool CanBeFailover { get; set; }

        [DataMember(Name = "isOutgoingReplicationAvailable")]
        public bool IsOutgoingReplicationAvailable { get; set; }

        /// <summary>
        /// Nullable like LastReplicatedRecoveryPointTimestamp and set on its own, so the two times
        /// can differ or one can be missing.
        /// </summary>
        [DataMember(Name = "lastSeededRecoveryPointTimestamp")]
        public DateTime? LastSeededRecoveryPointTimestamp { get; set; }

        /// <summary>
        /// Null until set, since the class creates nothing.
        /// </summary>
        [DataMember(Name = "jobInfo")]
        public BackgroundJobInfo JobInfo { get; set; }
    }
}
