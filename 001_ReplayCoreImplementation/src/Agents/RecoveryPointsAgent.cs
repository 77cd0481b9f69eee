/*
 * Represents an agent known only through its recovery points. Its display name and repository
 * details come from a recovery points settings snapshot. The info-based constructor seeds that
 * snapshot; otherwise it is loaded lazily from the configuration controller that Initialize
 * creates. A Changed subscription keeps the snapshot current until Dispose detaches it. Metadata
 * is read from the newest recovery points on every call, and the info, summary, detail and
 * dashboard methods build their results from the snapshot and the repository provider.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Metadata.Sql.Base;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.StatusSummary;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Agents.Configuration;
using AgentSummaryMetadata = Replay.Common.Contracts.Metadata.AgentSummaryMetadata;

namespace Replay.Core.Implementation.Agents
{
    public abstract class RecoveryPointsAgent : IAgent
    {
        /// <summary>
        /// The info record passed to the second constructor, returned unchanged by GetInfo; it
        /// stays null when the agent was built from an id alone.
        /// </summary>
        private readonly AgentRecoveryPointsInfo _agentRecoveryPointsInfo;
        /// <summary>
        /// Cached settings snapshot; null until the constructor seeds it,
        /// RecoveryPointsInfoSettings loads it, or the change handler replaces it.
        /// </summary>
        private AgentRecoveryPointsInfoSettings _agentRecoveryPointsInfoSettings;

        /// <summary>
        /// Leaves the settings snapshot empty, so the first settings read loads it from
        /// Configuration, which exists only after Initialize.
        /// </summary>
        protected RecoveryPointsAgent(Guid agentId)
        {
            Id = agentId;
            Status = AgentStatus.Idle;
        }

        /// <summary>
        /// Seeds the snapshot from the supplied record, so settings are available without a
        /// configuration read. A missing primary or secondary repository summary maps to
        /// Guid.Empty, the default RepositoryType and an empty name.
        /// </summary>
        protected RecoveryPointsAgent(AgentRecoveryPointsInfo agentRecoveryPointsInfo)
        {
            Status = AgentStatus.Idle;
            Id = agentRecoveryPointsInfo.AgentId;
            Descriptor = new AgentDescriptor
            {
                AgentType = AgentType.RecoveryPointsOnly,
                DisplayName = agentRecoveryPointsInfo.AgentDisplayName,
            };
            _agentRecoveryPointsInfo = agentRecoveryPointsInfo;

            _agentRecoveryPointsInfoSettings = new AgentRecoveryPointsInfoSettings
            {
                AgentDisplayName = agentRecoveryPointsInfo.AgentDisplayName,
                NewestDateTimestamp = agentRecoveryPointsInfo.NewestDateTimestamp,
                ProtectedDataBytes = agentRecoveryPointsInfo.ProtectedDataBytes,
                IsEncryptedByRepository = agentRecoveryPointsInfo.IsEncryptedByRepository,
                RecoveryPointCount = agentRecoveryPointsInfo.RecoveryPointCount,
                IsEC2Instance = agentRecoveryPointsInfo.IsEC2Instance,
                RepositoryId = agentRecoveryPointsInfo.RepositorySummaryInfo != null ? agentRecoveryPointsInfo.RepositorySummaryInfo.Id : Guid.Empty,
                RepositoryType = agentRecoveryPointsInfo.RepositorySummaryInfo != null ? agentRecoveryPointsInfo.RepositorySummaryInfo.RepositoryType : default(RepositoryType),
                RepositoryName = agentRecoveryPointsInfo.RepositorySummaryInfo != null ? agentRecoveryPointsInfo.RepositorySummaryInfo.RepositoryName : string.Empty,
                SecondaryRepositoryId = agentRecoveryPointsInfo.SecondaryRepositorySummaryInfo != null ? agentRecoveryPointsInfo.SecondaryRepositorySummaryInfo.Id : Guid.Empty,
                SecondaryRepositoryType = agentRecoveryPointsInfo.SecondaryRepositorySummaryInfo != null ? agentRecoveryPointsInfo.SecondaryRepositorySummaryInfo.RepositoryType : default(RepositoryType),
                SecondaryRepositoryName = agentRecoveryPointsInfo.SecondaryRepositorySummaryInfo != null ? agentRecoveryPointsInfo.SecondaryRepositorySummaryInfo.RepositoryName : string.Empty,
                OldestDateTimestamp = agentRecoveryPointsInfo.OldestDateTimestamp,
            };
        }

        public abstract AgentType AgentType { get; }

        /// <summary>
        /// Must be set from outside before Initialize, which calls this factory; the two providers
        /// below are likewise needed before Repository or metadata are read.
        /// </summary>
        [ExternalDependency]
        public IAgentConfigurationControllerFactory AgentConfigurationControllerFactory { get; set; }

        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }

        [ExternalDependency]
        public IAgentsRecoveryPointsProvider RecoveryPointsProvider { get; set; }

        public Guid Id { get; set; }

        /// <summary>
        /// Each read builds a new descriptor of type RecoveryPointsOnly from the current
        /// DisplayName; values assigned here are not kept.
        /// </summary>
        public AgentDescriptor Descriptor
        {
            get
            {
                return new AgentDescriptor
                {
                    AgentType = AgentType.RecoveryPointsOnly,
                    DisplayName = DisplayName
                };
            }
            set
            {
            }
        }

        /// <summary>
        /// Follows the settings snapshot and yields an empty string if the snapshot is null;
        /// assignments are not stored.
        /// </summary>
        public string DisplayName
        {
            get { return RecoveryPointsInfoSettings != null ? RecoveryPointsInfoSettings.AgentDisplayName : string.Empty; }
            set
            {
            }
        }

        public AgentStatus Status { get; set; }

        public IRepository Repository
        {
            // Looked up on every read by the snapshot's repository id, so it is null when the
            // provider holds no repository with that id, including Guid.Empty from a missing
            // summary.
            get { return RecoveryPointsInfoSettings != null ? RepositoriesProvider.AllRepositories.GetValueOrDefault(RecoveryPointsInfoSettings.RepositoryId) : null; }
        }

        public string Tags { get; set; }

        public string ClientCertificateThumbprint { get; set; }

        public bool IsVolumeGroupingEnabled { get; set; }

        public string EncryptionKeyId { get; set; }

        public bool IsAgentLicenseExpired { get; set; }

        public MachineFlags MachineFlags { get; set; }

        public IAgentConfigurationController Configuration { get; set; }

        public bool IsCluster { get; set; }

        public Guid ParentClusterId { get; set; }

        public Guid ParentAgentId { get; set; }

        public VirtualMachineType VirtualMachineType { get; set; }

        public Version LastKnownVersion { get; set; }

        public bool IsVirtual { get; set; }

        public object LockObject { get; set; }

        /// <summary>
        /// Loads the snapshot from Configuration on first use and caches it, so with the id-only
        /// constructor Initialize must run before any settings read.
        /// </summary>
        private AgentRecoveryPointsInfoSettings RecoveryPointsInfoSettings => _agentRecoveryPointsInfoSettings ?? (_agentRecoveryPointsInfoSettings = Configuration.AgentRecoveryPointsInfo.Get());

        /// <summary>
        /// Creates the configuration controller for this agent and subscribes to its recovery
        /// points info changes, so the cached snapshot follows later updates; Dispose removes the
        /// subscription.
        /// </summary>
        [InitializationMethod]
        public void Initialize()
        {
            Configuration = AgentConfigurationControllerFactory.Create(this);
            Configuration.AgentRecoveryPointsInfo.Changed += AgentRecoveryPointsInfoOnChanged;
        }

        /// <summary>
        /// Removes this agent's protection settings through the configuration controller.
        /// </summary>
        public void Delete(bool deleteRecoveryPoints, bool keepTrackingChanges = false)
        {
            Configuration.ProtectionSettings.Delete();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// No cache is kept here: every call reads metadata again through GetMetadata, without
        /// cancellation.
        /// </summary>
        public AgentMetadata GetCachedMetadata(bool wait = false)
        {
            return GetMetadata(CancellationToken.None);
        }

        /// <summary>
        /// Asks the recovery points provider for the newest metadata stored in this agent's
        /// recovery points.
        /// </summary>
        public AgentMetadata GetMetadata(CancellationToken cancellationToken)
        {
            return RecoveryPointsProvider.GetLatestMetadataFromRecoveryPoints(Id, false);
        }

        public AgentSummaryMetadata GetCachedSummaryMetadata()
        {
            return GetSummaryMetadata(CancellationToken.None);
        }

        /// <summary>
        /// Returns null when no recovery point metadata exists. SQL instances are reduced to name,
        /// version, running state and clustered flag, and an unknown clustered value counts as
        /// false. Without SQL metadata, an empty SqlSummaryMetadata is still attached.
        /// </summary>
        public AgentSummaryMetadata GetSummaryMetadata(CancellationToken cancellationToken)
        {
            var agentMeta = this.GetMetadata(CancellationToken.None);
            if (agentMeta == null) return null;
            var sqlSummaryMetadata = new SqlSummaryMetadata();
            if (agentMeta.SqlMetadata != null)
            {
                foreach (var instance in agentMeta.SqlMetadata.Instances)
                {
                    sqlSummaryMetadata.Instances.Add(new InstanceSummary
                    {
                        Name = instance.Name,
                        Version = instance.Version,
                        IsRunning = instance.IsRunning,
                        IsClustered = instance.IsCluster.GetValueOrDefault()
                    });
                }
            }

            return new AgentSummaryMetadata
            {
                // information from common summary metadata
                AgentId = agentMeta.AgentId,
                HostName = agentMeta.HostName,
                PhysicalMemory = agentMeta.PhysicalMemory,
                Volumes = agentMeta.Volumes,
                Disks = agentMeta.Disks,
                OSVersion = agentMeta.OSVersion,
                OSArchitecture = agentMeta.OSArchitecture,
                OSPath = agentMeta.OSPath,

                // information from other metadatas
                ExchangeMetadata = agentMeta.ExchangeMetadata,
                SqlSummaryMetadata = sqlSummaryMetadata,
                ClusterMetadata = agentMeta.ClusterMetadata,
                EsxServerMetadata = agentMeta.EsxServerMetadata,
                HyperVServerMetadata = agentMeta.HyperVServerMetadata
            };
        }

        public void RemoveAgentInfoCache()
        {
        }

        /// <summary>
        /// Returns null: no export status is built for this kind of agent.
        /// </summary>
        public AgentExportStatusInfo GetExportStatusInfo(bool includeAdHocExports)
        {
            return null;
        }

        public void ForceMetadataCacheUpdate()
        {
        }

        /// <summary>
        /// Status is always reported as Idle here, whatever the Status property holds, and
        /// RecoveryPointsOnly is set. Repository status falls back to the enum default when the
        /// repository is not found. RecoveryPointsInfo is null for agents built from an id alone.
        /// </summary>
        public AgentInfo GetInfo()
        {
            return new AgentInfo
            {
                Id = Id,
                AgentType = AgentType,
                Descriptor = Descriptor,
                DisplayName = DisplayName,
                RecoveryPointsOnly = true,
                Status = AgentStatus.Idle,
                RepositoryId = RecoveryPointsInfoSettings.RepositoryId,
                RepositoryName = RecoveryPointsInfoSettings.RepositoryName,
                RepositoryType = RecoveryPointsInfoSettings.RepositoryType,
                RepositoryStatus = Repository != null ? Repository.Status : default(RepositoryStatus),
                RecoveryPointsInfo = _agentRecoveryPointsInfo,
                IsEC2Instance = RecoveryPointsInfoSettings.IsEC2Instance,
                ProtectedDataBytes = RecoveryPointsInfoSettings.ProtectedDataBytes,
                IsEncryptedByRepository = RecoveryPointsInfoSettings.IsEncryptedByRepository,
                SecondaryRepositoryId = RecoveryPointsInfoSettings.SecondaryRepositoryId,
                SecondaryRepositoryName = RecoveryPointsInfoSettings.SecondaryRepositoryName,
            };
        }

        /// <summary>
        /// Unlike GetInfo, this reports the Status property; LastSnapshot is the newest recovery
        /// point timestamp from the snapshot.
        /// </summary>
        public AgentInfoSummary GetInfoSummary()
        {
            return new AgentInfoSummary
            {
                Id = Id,
                AgentStatus = Status,
                RecoveryPointsOnly = true,
                DisplayName = DisplayName,
                AgentType = AgentType,
                LastSnapshot = RecoveryPointsInfoSettings.NewestDateTimestamp,
                RepositoryInfo = new RepositorySummaryInfo
                {
                    RepositoryName = RecoveryPointsInfoSettings.RepositoryName,
                    RepositoryType = RecoveryPointsInfoSettings.RepositoryType,
                    Id = RecoveryPointsInfoSettings.RepositoryId,
                    Status = Repository != null ? Repository.Status : default(RepositoryStatus)
                }
            };
        }

        public AgentDetailsInfo GetDetails()
        {
            // Reuses GetInfo and adds the newest recovery point timestamp as the last snapshot.
            return new AgentDetailsInfo { Info = GetInfo(), LastSnapshot = RecoveryPointsInfoSettings.NewestDateTimestamp };
        }

        /// <summary>
        /// Dashboard entry built from the snapshot: repository name, protected bytes and recovery
        /// point count, with the same fallback to the default repository status when the repository
        /// is missing.
        /// </summary>
        public AgentDashboardInfo GetDashboardInfo()
        {
            return new AgentDashboardInfo
            {
                Id = Id,
                Status = Status,
                DisplayName = DisplayName,
                RepositoryName = RecoveryPointsInfoSettings.RepositoryName,
                RepositoryStatus = Repository != null ? Repository.Status : default(RepositoryStatus),
                AgentType = AgentType.RecoveryPointsOnly,
                ProtectedDataBytes = RecoveryPointsInfoSettings.ProtectedDataBytes,
                RecoveryPointCount = RecoveryPointsInfoSettings.RecoveryPointCount,
            };
        }

        /// <summary>
        /// Detaches the change handler only on explicit disposal; Configuration must be set, as
        /// Initialize does.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (Configuration.AgentRecoveryPointsInfo != null)
                {
                    Configuration.AgentRecoveryPointsInfo.Changed -= AgentRecoveryPointsInfoOnChanged;
                }                
            }
        }

        /// <summary>
        /// Replaces the cached snapshot only when the sender is a recovery-points-only agent with
        /// this Id; events from other agents or other senders leave it unchanged.
        /// </summary>
        private void AgentRecoveryPointsInfoOnChanged(object sender, ConfigEventArgs<AgentRecoveryPointsInfoSettings> configEventArgs)
        {
            var recoveryPointsOnlyAgent = sender as IRecoveryPointsOnlyAgent;
            if (recoveryPointsOnlyAgent != null && recoveryPointsOnlyAgent.Id == Id)
            {
                _agentRecoveryPointsInfoSettings = configEventArgs.Config;
            }
        }
    }
}
