/*
 * Gathers the detailed state of one agent into a single data contract. It holds general info,
 * metadata, protection configuration, export status, several volume lists, the last connection
 * error, and the times of the latest snapshot and of database log and integrity checks. It holds
 * no logic, and any member may be null when the sender leaves it out.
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
    [DataContract(Name = "agentDetailsInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentDetailsInfo
    {
        /// <summary>
        /// The nested AgentExportStatusInfo record, so one message returns export state together
        /// with the rest.
        /// </summary>
        [DataMember(Name = "exportStatusInfo")]
        public AgentExportStatusInfo ExportStatusInfo { get; set; }

        [DataMember(Name = "info")]
        public AgentInfo Info { get; set; }

        /// <summary>
        /// A plain flag set by the sender. Nothing here derives it from the export status or the
        /// other members.
        /// </summary>
        [DataMember(Name = "isSuitableForVirtualStandbyExport")]
        public bool IsSuitableForVirtualStandbyExport { get; set; }

        /// <summary>
        /// Nullable, unlike the timestamps in AgentDashboardInfo, so a missing time is carried as
        /// null rather than a default date. The same holds for every last-check time below.
        /// </summary>
        [DataMember(Name = "lastSnapshot")]
        public DateTime? LastSnapshot { get; set; }

        [DataMember(Name = "metadata")]
        public AgentMetadata Metadata { get; set; }

        [DataMember(Name = "protectionConfiguration")]
        public AgentProtectionConfiguration ProtectionConfiguration { get; set; }

        /// <summary>
        /// Volume names only, not volume objects, in the same collection type as
        /// VolumesResidingOnNfs.
        /// </summary>
        [DataMember(Name = "volumesWithInvalidUsedCapacity")]
        public VolumeNameCollection VolumesWithInvalidUsedCapacity { get; set; }

        /// <summary>
        /// Null when no error is sent.
        /// </summary>
        [DataMember(Name = "lastConnectionError")]
        public ServerError LastConnectionError { get; set; }

        [DataMember(Name = "volumeGroups")]
        public VolumeGroupsCollection VolumeGroups { get; set; }

        /// <summary>
        /// Full volume objects, unlike the two name-only lists.
        /// </summary>
        [DataMember(Name = "volumesAvailableForProtection")]
        public VolumesCollection VolumesAvailableForProtection { get; set; }

        [DataMember(Name = "volumesResidingOnNfs")]
        public VolumeNameCollection VolumesResidingOnNfs { get; set; }

        [DataMember(Name = "lastExchangeChecksumCheck")]
        public DateTime? LastExchangeChecksumCheck { get; set; }

        [DataMember(Name = "lastExchangeLogTruncation")]
        public DateTime? LastExchangeLogTruncation { get; set; }

        [DataMember(Name = "lastExchangeMountabilityCheck")]
        public DateTime? LastExchangeMountabilityCheck { get; set; }

        [DataMember(Name = "lastOracleIntegrityCheck")]
        public DateTime? LastOracleIntegrityCheck { get; set; }

        [DataMember(Name = "lastOracleLogTruncation")]
        public DateTime? LastOracleLogTruncation { get; set; }

        [DataMember(Name = "lastSqlLogTruncation")]
        public DateTime? LastSqlLogTruncation { get; set; }

        [DataMember(Name = "lastSqlServerAttachabilityCheck")]
        public DateTime? LastSqlServerAttachabilityCheck { get; set; }
    }
}
