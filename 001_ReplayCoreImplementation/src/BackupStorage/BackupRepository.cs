/*
 * Presents one or more backup locations as a repository of the Backup type. Mount reads the backup
 * manifests from every configured location through the backup helper and fails if none are found.
 * It then builds one agent summary per distinct agent, with an id derived from the agent id and
 * this repository's id, and finally creates the snapshot registry. Unmount undoes this: it
 * disposes the registry, drops the manifests, and removes from the shared agents storage any
 * recovery-points agents that point at this repository. Space, statistics and every image builder
 * are fixed answers or NotSupportedException, not values read from the locations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Replay.Common.Contracts;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Exceptions;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Groups;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.BackupStorage;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Implementation.Backup;
using Replay.Core.Implementation.Backup.Location;
using Replay.Core.Implementation.Repositories;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.BackupStorage
{
    public class BackupRepository : RepositoryBase<BackupRepositoryStatistic, BackupRepositoryConfiguration>, IBackupRepository
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Returned by StatisticsRefreshSeconds; Int32.MaxValue seconds is about 68 years.
        /// </summary>
        private const int StatisticsRefreshSecondsValue = Int32.MaxValue;

        private readonly IBackupSnapshotRegistryFactory _backupSnapshotRegistryFactory;
        private readonly IBackupHelper _backupHelper;
        private readonly ICloudService _cloudService;

        /// <summary>
        /// Passed in by the caller rather than read from the configuration, and mixed into every
        /// derived agent id in GenerateNewGuid.
        /// </summary>
        private readonly Guid _id;

        private readonly IAgentsStorage _agentsStorage;
        /// <summary>
        /// Filled by Mount and emptied by Unmount. Each entry's Id is the derived id, and RealId
        /// keeps the id found in the manifest.
        /// </summary>
        private readonly AgentInfoSummaryCollection _agentInfoSummaries;

        public BackupRepository(
            IBackupHelper backupHelper,
            IBackupSnapshotRegistryFactory backupSnapshotRegistryFactory,
            IBufferService bufferService,
            IEventGenerator eventGenerator,
            ICloudService cloudService,
            IConfigurationService configurationService,
            BackupRepositoryConfiguration configuration,
            Guid id,
            IAgentsStorage agentsStorage)
        : base(eventGenerator, configurationService, configuration)
        {
            _backupHelper = backupHelper;
            _backupSnapshotRegistryFactory = backupSnapshotRegistryFactory;
            _cloudService = cloudService;
            BufferService = bufferService;
            _id = id;

            _agentsStorage = agentsStorage;

            _agentInfoSummaries = new AgentInfoSummaryCollection();
        }

        public IBufferService BufferService
        {
            get;
            private set;
        }
        public IBackupSnapshotRegistry VolumeSnapshotRegistry
        {
            get;
            private set;
        }
        public IEnumerable<BackupManifest> BackupManifests
        {
            get;
            private set;
        }

        public override String Name
        {
            get
            {
                return Configuration.Name;
            }
        }
        public override Guid Id
        {
            get
            {
                return _id;
            }
        }
        /// <summary>
        /// Capacity and free space are constants here, not measured from the backup locations.
        /// </summary>
        public override UInt64 TotalCapacity
        {
            get
            {
                return 0;
            }
        }
        public override UInt64 TotalAvailable
        {
            get
            {
                return 0;
            }
        }
        public override Double PercentFreeSpace
        {
            get
            {
                return 0;
            }
        }
        public override Double PercentUsedSpace
        {
            get
            {
                return 100;
            }
        }
        public override RepositoryType RepositoryType
        {
            get
            {
                // Backup is also reported by AgentsGroupInfo and PopulateRepositorySummaryInfo.
                // Change all three together.
                return RepositoryType.Backup;
            }
        }
        public override RepositoryStats Statistics
        {
            get
            {
                return new RepositoryStats();
            }
        }
        public override Boolean EnableDedupe
        {
            get
            {
                return true;
            }
        }
        public override Boolean EnableCompression
        {
            get
            {
                return false;
            }
        }
        public override Boolean SupportsEncryption
        {
            get
            {
                return true;
            }
        }
        
        /// <summary>
        /// Builds a new summary object on every read, so callers get no shared or cached instance.
        /// </summary>
        public RepositorySummaryInfo RepositoryInfo
        {
            get
            {
                var repositorySummaryInfo = new RepositorySummaryInfo();
                PopulateRepositorySummaryInfo(repositorySummaryInfo);
                return repositorySummaryInfo;
            }
        }
        /// <summary>
        /// Copies the current summaries into a new group object; before Mount or after Unmount the
        /// agent list is empty.
        /// </summary>
        public AgentsGroupInfo AgentsGroupInfo
        {
            get
            {
                var repositorySummaryInfo = new BackupAgentsGroupInfo
                {
                    Id = Id,
                    Name = Name,
                    Type = AgentsGroupType.Backup,
                    RepositoryStatus = Status
                };

                repositorySummaryInfo.Agents.AddRange(_agentInfoSummaries);

                return repositorySummaryInfo;
            }
        }

        protected override int StatisticsRefreshSeconds
        {
            get
            {
                return StatisticsRefreshSecondsValue;
            }
        }

        /// <summary>
        /// Status stays Maintenance while the manifests are read. Any exception is logged, sets
        /// Error and is rethrown. Ready is set only after all steps succeed.
        /// </summary>
        public override void Mount(MountRepositoryRequest jobRequest, ProgressCallback progress)
        {
            try
            {
                Status = RepositoryStatus.Maintenance;

                var backupManifests = new List<BackupManifest>();
                foreach (var backupLocation in Configuration.Locations)
                {
                    backupManifests.AddRange(_backupHelper.GetBackupManifests(backupLocation));
                }
                // No manifest in any location counts as a failed mount; the catch below turns this
                // into the Error status.
                if (!backupManifests.Any())
                {
                    throw new MountRepositoryException(BackupLocalization.RepositoryMountFailed);
                }
                // Must be set before LoadAgentInfoSummaries, which reads this property. It must
                // also be set before the registry factory is handed this repository.
                BackupManifests = backupManifests;
                LoadAgentInfoSummaries();

                VolumeSnapshotRegistry = _backupSnapshotRegistryFactory.Create(this);
            }
            catch (Exception exception)
            {
                _logger.ErrorException(exception, "Failed to mount Backup Repository");

                Status = RepositoryStatus.Error;
                throw;
            }
            Status = RepositoryStatus.Ready;
        }

        /// <summary>
        /// Runs without a try block. The registry is disposed only if a mount created it.
        /// </summary>
        public override void Unmount()
        {
            Status = RepositoryStatus.NotReady;

            if (VolumeSnapshotRegistry != null)
            {
                VolumeSnapshotRegistry.Dispose();
                VolumeSnapshotRegistry = null;
            }

            BackupManifests = null;

            // Uses the derived summary ids before the collection is cleared; clearing first would
            // leave nothing to remove.
            RemoveRecoveryPointsBackupAgent(_agentInfoSummaries.Select(x => x.Id));
            _agentInfoSummaries.Clear();

            Status = RepositoryStatus.Unmounted;
        }

        /// <summary>
        /// Checks each configured location in configuration order.
        /// </summary>
        public override void VerifyRepositoryLocations()
        {
            foreach (var backupLocation in Configuration.Locations)
            {
                _backupHelper.VerifyBackupLocation(backupLocation, false);
            }
        }
        public override void VerifyRecoveryPointsFileSystem()
        {
        }

        public override IImplementationDependentVolumeSnapshotBuilderDirectToTarget CreateDirectToTargetVolumeSnapshotBuilder(VolumeImageBuilderParametersDirectToTarget builderParameters)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// An archive is read only: no volume images are built into it.
        /// </summary>
        public override IImplementationDependentVolumeSnapshotBuilder CreateVolumeSnapshotBuilder(VolumeImageBuilderParameters builderParameters)
        {
            throw new NotSupportedException();
        }

        public override IImplementationDependentVolumeSnapshotRawBuilder CreateVolumeSnapshotRawBuilder(VolumeImageBuilderParameters builderParameters, bool createInStagingArea)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// An archive keeps no custom metadata of its machines: reading gives default(T), writing keeps nothing.
        /// </summary>
        public override T ReadAgentCustomMetadata<T>(Guid agentId, string name)
        {
            return default(T);
        }

        public override void WriteAgentCustomMetadata<T>(Guid agentId, string name, T value)
        {
        }
        
        /// <summary>
        /// Matches on the derived id, not the manifest id, and returns null when nothing matches,
        /// including before Mount.
        /// </summary>
        public override String GetAgentDisplayName(Guid agentId)
        {
            var agentInfoSummary = _agentInfoSummaries.FirstOrDefault(x => x.Id == agentId);
            return agentInfoSummary != null ? agentInfoSummary.DisplayName : null;
        }

        public override IEnumerable<Guid> GetStoragesToCheck(Boolean performFullCheck)
        {
            return Enumerable.Empty<Guid>();
        }

        protected override void Dispose(Boolean disposing)
        {
        }
        /// <summary>
        /// The frozen flag lives only in the configuration; SetStatusFrozen writes it back through
        /// UpdateConfiguration.
        /// </summary>
        protected override Boolean GetStatusFrozen()
        {
            return Configuration.IsFrozen;
        }
        protected override void PopulateRepositorySummaryInfo(RepositorySummaryInfo repositorySummary)
        {
            repositorySummary.Id = Id;
            repositorySummary.RepositoryName = Name;
            repositorySummary.Status = Status;
            // Full paths of all locations joined by ", ", for example two locations give "P1, P2".
            repositorySummary.Location = String.Join(", ", Configuration.Locations.Select(x => x.GetFullPath(_cloudService)));
            repositorySummary.RepositoryType = RepositoryType.Backup;
            repositorySummary.AgentsCount = _agentInfoSummaries.Count;
            repositorySummary.Specification = new RepositorySpecification
            {
                Name = Name
            };
        }
        protected override void SetStatusFrozen(Boolean value)
        {
            Configuration.IsFrozen = value;
            UpdateConfiguration();
        }
        protected override void PopulateRepositoryOptimizationInfo(RepositoryInfo repositoryInfo)
        {
            repositoryInfo.OptimizationState = RepositoryOptimizationState.NotSupported;
        }

        protected override BackupRepositoryStatistic GetNativeStatistics()
        {
            return new BackupRepositoryStatistic();
        }

        /// <summary>
        /// The query is deferred, so the projection and Guid.Parse run only when the foreach below
        /// enumerates it, after Clear. A malformed agent id throws FormatException there, and
        /// Mount's catch handles it.
        /// </summary>
        private void LoadAgentInfoSummaries()
        {
            if (BackupManifests != null)
            {
                var agentInfoSummaries = BackupManifests
                    .SelectMany(x => x.Agents)
                    .Select(x => new AgentInfoSummary
                    {
                        Id = Guid.Parse(x.Id),
                        DisplayName = x.DisplayName,
                        AgentType = AgentType.BackupAgent,
                        RepositoryInfo = RepositoryInfo
                    });

                _agentInfoSummaries.Clear();

                // The same agent can appear in several manifests. Grouping by id keeps the first
                // occurrence, in order of first appearance.
                agentInfoSummaries = agentInfoSummaries.GroupBy(x => x.Id).Select(x => x.First());
                foreach (var agentInfoSummary in agentInfoSummaries)
                {
                    var agentId = GenerateNewGuid(agentInfoSummary.Id);
                    agentInfoSummary.RealId = agentInfoSummary.Id;
                    agentInfoSummary.Id = agentId;

                    _agentInfoSummaries.Add(agentInfoSummary);
                }
            }
        }
        /// <summary>
        /// Formats "agentId-repositoryId" with invariant culture and default Guid text, for example
        /// "1111...-2222...". ToGuid turns that text into the id, so the same agent seen through
        /// two repositories gets ids built from different text.
        /// </summary>
        private Guid GenerateNewGuid(Guid agentId)
        {
            return String.Format(CultureInfo.InvariantCulture, "{0}-{1}", agentId, Id).ToGuid(true);
        }

        /// <summary>
        /// Ids missing from the agents storage are skipped. A stored agent whose repository is not
        /// this one is left alone, and its protection settings are deleted before it is removed.
        /// </summary>
        private void RemoveRecoveryPointsBackupAgent(IEnumerable<Guid> agentIds)
        {
            foreach (var agentId in agentIds)
            {
                IRecoveryPointsBackupAgent recoveryPointsBackupAgent;
                if (_agentsStorage.RecoveryPointsBackupAgents.TryGetValue(agentId, out recoveryPointsBackupAgent))
                {
                    if (recoveryPointsBackupAgent.Repository.Id == Id)
                    {
                        recoveryPointsBackupAgent.Configuration.ProtectionSettings.Delete();
                        _agentsStorage.Remove(recoveryPointsBackupAgent);
                    }
                }
            }
        }
    }
}
