/*
 * Carries the full state of one protected machine as the management API returns it. That state
 * covers identity and descriptor, repository placement, snapshot timing and progress, pause and
 * export flags, licensing, and links to master and slave replication cores. It is a plain data
 * contract with no logic. Each property maps to a camel-case wire member, and serializers match on
 * that DataMember name, not on the C# name. A new instance starts with IsSuitableForRollup true
 * and an empty slave list; every other member starts at its type's default.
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
    /// <summary>
    /// Renaming the contract, its namespace or any DataMember Name below changes the element names
    /// clients must read, even when the C# property keeps its name.
    /// </summary>
    [DataContract(Name = "agentInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentInfo
    {
        [DataMember(Name = "agentType")]
        public AgentType AgentType { get; set; }

        [DataMember(Name = "applicationSupportStatus")]
        public ApplicationSupportStatus ApplicationSupportStatus { get; set; }

        [DataMember(Name = "descriptor")]
        public AgentDescriptor Descriptor { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// Stored as a double with no range check here, so a consumer must not assume it is already
        /// clamped to a percentage or a fraction.
        /// </summary>
        [DataMember(Name = "exportProgress")]
        public double ExportProgress { get; set; }

        [DataMember(Name = "foglightLink")]
        public string FoglightLink { get; set; }

        [DataMember(Name = "hasEncryptionKey")]
        public bool HasEncryptionKey { get; set; }

        [DataMember(Name = "hasExchangeInstance")]
        public bool HasExchangeInstance { get; set; }

        [DataMember(Name = "hasOracleInstance")]
        public bool HasOracleInstance { get; set; }
        /// <summary>
        /// Written fully qualified because that enum's namespace is not among the using directives
        /// above.
        /// </summary>
        [DataMember(Name = "oracleHealthStatus")]
        public Replay.Common.Contracts.Metadata.Oracle.Enums.OracleHealthStatus OracleHealthStatus { get; set; }

        [DataMember(Name = "hasSqlInstance")]
        public bool HasSqlInstance { get; set; }

        [DataMember(Name = "hasVirtualStandby")]
        public bool HasVirtualStandby { get; set; }

        [DataMember(Name = "hostUri")]
        public string HostUri { get; set; }

        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "isAdHocExport")]
        public bool IsAdHocExport { get; set; }

        [DataMember(Name = "isCluster")]
        public bool IsCluster { get; set; }

        [DataMember(Name = "isEC2Instance")]
        public bool IsEC2Instance { get; set; }

        [DataMember(Name = "isEncryptedByRepository")]
        public bool IsEncryptedByRepository { get; set; }

        [DataMember(Name = "isExportPaused")]
        public bool IsExportPaused { get; set; }

        [DataMember(Name = "isPaused")]
        public bool IsPaused { get; set; }

        [DataMember(Name = "isPossibleConvertToClusterOrAgent")]
        public bool IsPossibleConvertToClusterOrAgent { get; set; }

        [DataMember(Name = "isSuitableForClientSideDeduplication")]
        public bool IsSuitableForClientSideDeduplication { get; set; }

        [DataMember(Name = "isSuitableForDirectToTargetTransfer")]
        public bool IsSuitableForDirectToTargetTransfer { get; set; }

        /// <summary>
        /// True unless the machine is replicated in the old replication mode (the rollup leaves such a machine alone).
        /// </summary>
        [DataMember(Name = "isSuitableForRollup")]
        public bool IsSuitableForRollup { get; set; } = true;

        [DataMember(Name = "isSuitableForVirtualStandbyExport")]
        public bool IsSuitableForVirtualStandbyExport { get; set; }

        /// <summary>
        /// Nullable so a machine with no snapshot yet can report none. NextSnapshot below has no
        /// null state and is DateTime.MinValue when never set.
        /// </summary>
        [DataMember(Name = "lastSnapshot")]
        public DateTime? LastSnapshot { get; set; }

        /// <summary>
        /// Fully qualified for the same reason as OracleHealthStatus: the licensing namespace is
        /// not imported.
        /// </summary>
        [DataMember(Name = "licenseStates")]
        public Replay.Core.Contracts.Licensing.AgentLicenseStates LicenseStates { get; set; }

        [DataMember(Name = "machineFlags")]
        public MachineFlags MachineFlags { get; set; }

        [DataMember(Name = "nextSnapshot")]
        public DateTime NextSnapshot { get; set; }

        /// <summary>
        /// A plain Guid, so an unset parent reads as Guid.Empty rather than null; the same holds
        /// for ParentClusterId.
        /// </summary>
        [DataMember(Name = "parentAgentId")]
        public Guid ParentAgentId { get; set; }

        [DataMember(Name = "parentClusterId")]
        public Guid ParentClusterId { get; set; }

        [DataMember(Name = "pausedUntilUpgrade")]
        public bool PausedUntilUpgrade { get; set; }

        /// <summary>
        /// An unsigned 64-bit count of bytes, so it cannot hold a negative value and reaches zero
        /// when nothing is protected yet.
        /// </summary>
        [DataMember(Name = "protectedDataBytes")]
        public ulong ProtectedDataBytes { get; set; }

        /// <summary>
        /// Unsigned as well; zero is both the default and a valid count.
        /// </summary>
        [DataMember(Name = "recoveryPointCount")]
        public uint RecoveryPointCount { get; set; }

        [DataMember(Name = "recoveryPointsOnly")]
        public bool RecoveryPointsOnly { get; set; }

        [DataMember(Name = "repositoryId")]
        public Guid RepositoryId { get; set; }

        [DataMember(Name = "repositoryName")]
        public string RepositoryName { get; set; }

        [DataMember(Name = "secondaryRepositoryId")]
        public Guid SecondaryRepositoryId { get; set; }

        [DataMember(Name = "secondaryRepositoryName")]
        public string SecondaryRepositoryName { get; set; }

        [DataMember(Name = "seedDriveJobId")]
        public Guid SeedDriveJobId { get; set; }

        [DataMember(Name = "seedDriveLocation")]
        public string SeedDriveLocation { get; set; }

        [DataMember(Name = "seedDriveProgress")]
        public double SeedDriveProgress { get; set; }

        [DataMember(Name = "snapshotProgress")]
        public double SnapshotProgress { get; set; }

        [DataMember(Name = "status")]
        public AgentStatus Status { get; set; }

        /// <summary>
        /// Held as one string, not a collection, so any splitting into separate tags happens in the
        /// code that reads it.
        /// </summary>
        [DataMember(Name = "tags")]
        public string Tags { get; set; }

        /// <summary>
        /// System.Version is a reference type, so it is null until the version is known.
        /// </summary>
        [DataMember(Name = "version")]
        public Version Version { get; set; }

        [DataMember(Name = "virtualMachineType")]
        public VirtualMachineType VirtualMachineType { get; set; }

        [DataMember(Name = "virtualStandbyDescription")]
        public string VirtualStandbyDescription { get; set; }

        [DataMember(Name = "clusterType")]
        public ClusterTypes ClusterType { get; set; }

        /// <summary>
        /// Null when no connection error has been recorded or the member is absent on the wire.
        /// </summary>
        [DataMember(Name = "lastConnectionError")]
        public ServerError LastConnectionError { get; set; }

        [DataMember(Name = "masterCoreInfo")]
        public RemoteMasterCoreInfo MasterCoreInfo { get; set; }

        [DataMember(Name = "recoveryPointsInfo")]
        public AgentRecoveryPointsInfo RecoveryPointsInfo { get; set; }

        [DataMember(Name = "repositoryStatus")]
        public RepositoryStatus RepositoryStatus { get; set; }

        [DataMember(Name = "repositoryType")]
        public RepositoryType RepositoryType { get; set; }

        /// <summary>
        /// Created empty by the initializer so code can add entries without a null check; a list
        /// assigned later may still be null.
        /// </summary>
        [DataMember(Name = "slaveCoreInfoItems")]
        public List<RemoteSlaveCoreInfo> SlaveCoreInfoItems { get; set; } = new List<RemoteSlaveCoreInfo>();
    }
}
