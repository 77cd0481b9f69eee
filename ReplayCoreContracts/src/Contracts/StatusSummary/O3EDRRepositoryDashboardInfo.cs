/*
 * Summarizes one O3EDR repository for the dashboard as a serializable record. It holds identity
 * and names, counts, space figures, data reduction ratios, a frozen flag, a status, and server
 * version details.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Linq;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Settings;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Core.Contracts.StatusSummary
{
    [DataContract(Name = "o3EDRRepositoryDashboardInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class O3EDRRepositoryDashboardInfo
    {
        /// <summary>
        /// The counts and space members are ulong, so none can be negative; this type does not fix
        /// their units.
        /// </summary>
        [DataMember(Name = "agentCount")]
        public ulong AgentCount { get; set; }

        /// <summary>
        /// Doubles with no range or formula given here; the producer decides whether a value reads
        /// like 2.0 or like 0.5.
        /// </summary>
        [DataMember(Name = "compressionRatio")]
        public double CompressionRatio { get; set; }

        [DataMember(Name = "deduplicationRatio")]
        public double DeduplicationRatio { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// Nothing here ties FreeSpace, UsedSpace and TotalSize together; values of 100, 30 and 60
        /// would serialize as they are.
        /// </summary>
        [DataMember(Name = "freeSpace")]
        public ulong FreeSpace { get; set; }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "isRepositoryFrozen")]
        public bool IsRepositoryFrozen { get; set; }

        [DataMember(Name = "protectedData")]
        public ulong ProtectedData { get; set; }

        [DataMember(Name = "recoveryPointsCount")]
        public ulong RecoveryPointsCount { get; set; }

        [DataMember(Name = "totalSize")]
        public ulong TotalSize { get; set; }

        [DataMember(Name = "usedSpace")]
        public ulong UsedSpace { get; set; }

        /// <summary>
        /// Shares the RepositoryStatus type with the other repository records.
        /// </summary>
        [DataMember(Name = "repositoryStatus")]
        public RepositoryStatus RepositoryStatus { get; set; }

        /// <summary>
        /// Typed from Replay.Common.O3E.Contracts; the O3EPhantom record uses a different type with
        /// the same short name.
        /// </summary>
        [DataMember(Name = "versionInfo")]
        public Replay.Common.O3E.Contracts.O3EServerVersionInfo VersionInfo { get; set; }
    }
}
