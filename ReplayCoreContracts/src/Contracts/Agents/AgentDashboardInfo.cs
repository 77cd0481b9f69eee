/*
 * Holds a flat record of one agent's summary values as a data contract: identity and display
 * fields, parent links, recovery point count and timestamps, protected bytes, check counters, and
 * agent and repository status. It has no logic, so each value is exactly what the sender set.
 * AgentDashboardInfoCollection carries many of these records in one message.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.IO;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Transfer;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Repositories;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.Pairing;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Contracts.ServiceHost;
using Replay.Agent.Contracts.Transfer;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Settings;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Core.Contracts.Agents
{
    [DataContract(Name = "agentDashboardInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentDashboardInfo
    {
        [DataMember(Name = "agentType")]
        public AgentType AgentType { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// Failed, passed and required check counts are three separate ints. Nothing here keeps
        /// them consistent with each other or non-negative.
        /// </summary>
        [DataMember(Name = "failedChecksCount")]
        public int FailedChecksCount { get; set; }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "inconsistentRecoveryPointsCount")]
        public int InconsistentRecoveryPointsCount { get; set; }

        [DataMember(Name = "isCluster")]
        public bool IsCluster { get; set; }

        [DataMember(Name = "isLicenseExpired")]
        public bool IsLicenseExpired { get; set; }

        [DataMember(Name = "isProtectionPaused")]
        public bool IsProtectionPaused { get; set; }

        /// <summary>
        /// Not nullable, so a missing timestamp arrives as default(DateTime). A reader cannot tell
        /// it apart from DateTime.MinValue by type alone, and the same holds for the oldest
        /// timestamp.
        /// </summary>
        [DataMember(Name = "newestRecoveryPointUtcCreateTimestamp")]
        public DateTime NewestRecoveryPointUtcCreateTimestamp { get; set; }

        [DataMember(Name = "oldestRecoveryPointUtcCreateTimestamp")]
        public DateTime OldestRecoveryPointUtcCreateTimestamp { get; set; }

        /// <summary>
        /// Also not nullable: when the element is absent it stays Guid.Empty, as ParentClusterId
        /// does.
        /// </summary>
        [DataMember(Name = "parentAgentId")]
        public Guid ParentAgentId { get; set; }

        [DataMember(Name = "parentClusterId")]
        public Guid ParentClusterId { get; set; }

        [DataMember(Name = "passedChecksCount")]
        public int PassedChecksCount { get; set; }

        /// <summary>
        /// Unsigned 64-bit byte total, so it is never negative. For example, 2 TiB is sent as
        /// 2,199,023,255,552.
        /// </summary>
        [DataMember(Name = "protectedDataBytes")]
        public ulong ProtectedDataBytes { get; set; }

        /// <summary>
        /// Unsigned, so zero is the smallest count it can carry.
        /// </summary>
        [DataMember(Name = "recoveryPointCount")]
        public uint RecoveryPointCount { get; set; }

        [DataMember(Name = "repositoryName")]
        public string RepositoryName { get; set; }

        [DataMember(Name = "requiredChecksCount")]
        public int RequiredChecksCount { get; set; }

        [DataMember(Name = "status")]
        public AgentStatus Status { get; set; }

        /// <summary>
        /// Kept apart from Status, so one record can report the agent's own status and its
        /// repository's status with different values.
        /// </summary>
        [DataMember(Name = "repositoryStatus")]
        public RepositoryStatus RepositoryStatus { get; set; }
    }
}
