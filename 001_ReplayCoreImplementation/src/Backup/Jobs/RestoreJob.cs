/*
 * Restores selected agents from a backup archive or seed drive into this core, with child jobs
 * doing the transfer. InitializeJobInternal loads the core's manifest from the request location
 * and sets total work and the summary. It must run before the action, which reads that manifest at
 * every step. RestoreArchiveTask first rejects the restore or adjusts repository choices, then
 * adds any Glacier retrieval child jobs and one restore-archive child job. It runs the retrieval
 * jobs to completion before the archive job. Events from the archive child set this job's status
 * and downloaded byte count. Once the task ends, recovery-points-only agents are refreshed or
 * created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Backup.Locations.Glacier;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Archive;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.SeedDrive;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Backup.Location;
using Replay.Localization.Base.Contracts;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.Backup.Jobs
{
    /// <summary>
    /// Progress is counted in bytes: TotalWork is a sum of per-agent manifest work, and SelectInfo
    /// reports downloaded bytes against it.
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.RestoreJob, IsCancelable = true, JobProgressUnitName = "bytes")]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "As designed")]
    public sealed class RestoreJob : ParentBackgroundJob, IRestoreJob
    {
        /// <summary>
        /// Maps agent id to the repository id it restores into. GetAgentRepositories fills it and
        /// CheckAgentRepositoryCompatibility may overwrite entries.
        /// </summary>
        private readonly Dictionary<Guid, Guid> _usedAgentRepositories;
        /// <summary>
        /// Set only in InitializeJobInternal; UpdateTotalWork, GetAgentRepositories and
        /// VerifyRestoreContent all read it.
        /// </summary>
        private BackupManifest _coreManifest;
        /// <summary>
        /// The latest DownloadedData taken from the restore-archive child in OnChildJobChanged,
        /// reported as TransmittedData.
        /// </summary>
        private ulong _downloadedData;

        #region Constructors
        public RestoreJob(RestoreJobRequest restoreArchiveJobRequest)
            : base(restoreArchiveJobRequest)
        {
            _usedAgentRepositories = new Dictionary<Guid, Guid>();
        }
        #endregion

        #region Properties
        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }

        [ExternalDependency]
        public IBackupHelper BackupHelper { get; set; }

        [ExternalDependency]
        public IAgentsRecoveryPointsProvider AgentsRecoveryPointsProvider { get; set; }

        [ExternalDependency]
        public ICloudService CloudService { get; set; }

        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        [ExternalDependency]
        public IAgentsService AgentsService { get; set; }

        /// <summary>
        /// Uses First, so reading this before RestoreArchiveTask has added the archive child throws
        /// InvalidOperationException.
        /// </summary>
        public SeedDriveSummary SeedDriveSummary
        {
            get
            {
                var restoreArchiveJob = (IRestoreArchiveJob)ChildJobs.First(x => x is IRestoreArchiveJob);

                return restoreArchiveJob.SeedDriveSummary;
            }
        }

        /// <summary>
        /// Hides the base property; the cast holds because the constructor only accepts a
        /// RestoreJobRequest.
        /// </summary>
        new public RestoreJobRequest Request
        {
            get { return (RestoreJobRequest)base.Request; }
        }

        /// <summary>
        /// RestoreArchiveTask is the work this job supplies as its action.
        /// </summary>
        protected override Action JobActionInternal
        {
            get { return RestoreArchiveTask; }
        }
        #endregion

        #region Public Methods
        public override BackgroundJobInfo SelectInfo()
        {
            var jobInfo = base.SelectInfo();
            // Adds the bytes last reported by the archive child to the base info.
            jobInfo.TransmittedData = _downloadedData;

            return jobInfo;
        }
        #endregion

        #region Protected Methods
        protected override void InitializeJobInternal()
        {
            _coreManifest = BackupHelper.GetBackupManifest(Request.Location, Request.CoreId);

            // Must follow the manifest load, since the total is computed from _coreManifest.
            UpdateTotalWork();

            // Requested ids missing from the manifest are dropped here, but the summary still uses
            // Request.AgentIds.Count. With three ids requested and two in the manifest, it says
            // three but names two.
            var agentsToRestore = Request.AgentIds
                .Select(agentId => _coreManifest.Agents.FirstOrDefault(a => a.Id == agentId.ToString()))
                .Where(agent => agent != null).ToList();

            Summary = SafeFormatter.Format(
                BackupLocalization.Culture,
                BackupLocalization.SummaryAgentRestoring,
                Request.AgentIds.Count,
                Request.IsSeedDrive ? BackupLocalization.SeedDrive : BackupLocalization.BackupLowerCase,
                Request.Location.GetFullPath(CloudService),
                string.Join(", ", agentsToRestore.Select(agent => agent.DisplayName)));

            // Any later request change rebuilds the archive child's request from the current
            // Request. Before RestoreArchiveTask adds that child, FirstOrDefault returns null and
            // nothing happens.
            JobRequestChanged += (o, e) =>
            {
                var job = ChildJobs.FirstOrDefault(x => x is IRestoreArchiveJob);

                job?.UpdateJobRequest(CreateRestoreArchiveJobRequest());
            };
        }

        protected override void OnChildJobChanged(object sender, BackgroundJobEventArgs args)
        {
            base.OnChildJobChanged(sender, args);

            var restoreArchiveJob = sender as IRestoreArchiveJob;

            // Only the restore-archive child drives this job. Its Finished and CompletedWithErrors
            // statuses are copied up, and other statuses leave the parent status unchanged.
            if (restoreArchiveJob != null)
            {
                switch (args.Info.Status)
                {
                    case JobStatus.Finished:
                        Status = JobStatus.Finished;
                        break;
                    case JobStatus.CompletedWithErrors:
                        Status = JobStatus.CompletedWithErrors;
                        break;
                }

                // Refreshed on every change event from the archive child, whatever its status.
                _downloadedData = restoreArchiveJob.DownloadedData;
            }
        }

        protected override void JobTaskContinuation(Task antecedent)
        {
            try
            {
                // The finally block makes sure the base continuation still runs if updating agents
                // throws.
                UpdateRecoveryPointsOnlyAgents();
            }
            finally
            {
                base.JobTaskContinuation(antecedent);
            }
        }
        #endregion

        #region Private Methods
        private void RestoreArchiveTask()
        {
            Phase = string.Empty;

            // Runs first, so a replication-only target fails the job before verification or any
            // agent configuration changes.
            CheckForReplicationOnlyRepositories();

            Logger.Debug("Verifying the content of the seed drive on '{0}'", Request.Location.Path);
            var oldSummary = Summary;
            // The summary shows the validation text while content is verified, then reverts to the
            // restore description.
            Summary = BackupLocalization.ValidateBackup;
            // Runs before FixAgentRepositoryConfiguration, so a display-name conflict throws
            // before any agent configuration is written.
            VerifyRestoreContent(Request);
            Summary = oldSummary;
            if (Request.AutoAssignRepositories)
            {
                // Assigning repositories to unassigned agents happens before the mapping below is
                // built.
                FixAgentRepositoryConfiguration();
            }

            // Builds the agent-to-repository map, then redirects agents that already have recovery
            // points in a different repository.
            GetAgentRepositories();
            CheckAgentRepositoryCompatibility();

            var glacierRetrievalJobs = CreateGlacierRetrievalJobsIfNeeded();

            // Retrieval jobs are added as children first; StartGlacierRetrievalJobs later finds
            // them through ChildJobs.
            glacierRetrievalJobs.ForEach(AddChildJob);

            //  create job for restore archive with all retrieved items
            var restoreArchiveJob = CreateRestoreArchiveJob();
            // Added before starting so StartRestoreArchiveJob, SeedDriveSummary and the
            // JobRequestChanged handler can find it.
            AddChildJob(restoreArchiveJob);

            //  start the glacier retrieval jobs and wait for them to finish
            StartGlacierRetrievalJobs();

            //  start the restore archive job
            StartRestoreArchiveJob();
        }

        private IChildBackgroundJob CreateRestoreArchiveJob()
        {
            var restoreArchiveJobRequest = CreateRestoreArchiveJobRequest();

            return (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(restoreArchiveJobRequest);
        }

        /// <summary>
        /// Only an AmazonCloudBackupLocation produces jobs, one per Glacier segment import
        /// parameter. Any other location yields an empty list.
        /// </summary>
        private IEnumerable<IChildBackgroundJob> CreateGlacierRetrievalJobsIfNeeded()
        {
            var glacierRetrievalJobs = new List<IChildBackgroundJob>();
            var amazonCloudBackupLocation = Request.Location as AmazonCloudBackupLocation;

            if (amazonCloudBackupLocation != null)
            {
                foreach (GlacierSegmentImportParameter glacierSegmentImportParameter in amazonCloudBackupLocation.GlacierSegmentImportParameters)
                {
                    var glacierRetrievalJobRequest = new GlacierRetrievalJobRequest
                    {
                        ParentBackgroundJob = this,
                        ItemToRetrieve = glacierSegmentImportParameter,
                        Location = amazonCloudBackupLocation
                    };

                    glacierRetrievalJobs.Add((IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(glacierRetrievalJobRequest));
                }
            }

            return glacierRetrievalJobs;
        }

        private void StartGlacierRetrievalJobs()
        {
            var glacierRetrievalJobs = ChildJobs.Where(x => x is IGlacierRetrievalJob).ToArray();

            // Every retrieval job is started before the first Wait, and all have finished before
            // the archive job starts.
            glacierRetrievalJobs.ForEach(x => x.StartJob());

            glacierRetrievalJobs.ForEach(x => x.Wait());
        }

        private void StartRestoreArchiveJob()
        {
            // First throws if the archive child is missing; RestoreArchiveTask always adds it
            // before calling this.
            var restoreArchiveJob = ChildJobs.First(x => x is IRestoreArchiveJob);

            restoreArchiveJob.StartJob();

            restoreArchiveJob.Wait();
        }

        private void UpdateTotalWork()
        {
            // Sums TotalWork over manifest agents whose parsed id is requested. With manifest
            // agents A=100, B=250 and C=50 and a request for A and C, the total is 150. A
            // malformed agent id makes Guid.Parse throw.
            TotalWork = _coreManifest.Agents
                .Where(x => Request.AgentIds.Any(y => y == Guid.Parse(x.Id)))
                .Aggregate(0UL, (accumulator, agent) => accumulator + agent.TotalWork);
        }

        private void GetAgentRepositories()
        {
            // Walks every manifest agent, not just the requested ones. Agents with no entry in
            // AgentsRepositoriesForRestore are logged and skipped. For a repeated id, the first
            // added mapping wins.
            foreach (var agent in _coreManifest.Agents.Distinct())
            {
                var agentId = Guid.Parse(agent.Id);

                var agentRepositoryRelationship = Request.AgentsRepositoriesForRestore.FirstOrDefault(x => x.AgentId == agentId);

                if (agentRepositoryRelationship == null)
                {
                    Logger.Debug("Cannot find repository for agent {0}", agentId);

                    continue;
                }

                if (!_usedAgentRepositories.ContainsKey(agentId))
                {
                    _usedAgentRepositories.Add(agentId, agentRepositoryRelationship.RepositoryId);
                }
            }
        }

        /// <summary>
        /// If the core already holds recovery points for an agent in a repository other than the
        /// chosen one, an event is raised and the mapping moves to the existing repository. For
        /// example, agent X chosen for R2 but already in R1 ends up mapped to R1.
        /// </summary>
        private void CheckAgentRepositoryCompatibility()
        {
            var agentsRepositoriesToUpdate = new Dictionary<Guid, Guid>();

            foreach (var usedAgentRepository in _usedAgentRepositories)
            {
                var protectedMachineRecoveryPointsInfos = AgentsRecoveryPointsProvider.GetAgentRecoveryPointsInfo(usedAgentRepository.Key, false);

                if (protectedMachineRecoveryPointsInfos != null
                    && protectedMachineRecoveryPointsInfos.RepositorySummaryInfo != null
                    && protectedMachineRecoveryPointsInfos.RepositorySummaryInfo.Id != usedAgentRepository.Value)
                {
                    var eventGenerator = EventGenerator;

                    eventGenerator.GenerateEvent<CoreRestoreRecoveryPointExistsEvent, ArchiveEventDetailsInfo>(
                        new ArchiveEventDetailsInfo
                        {
                            JobId = Id,
                            RepositoryId = protectedMachineRecoveryPointsInfos.RepositorySummaryInfo.Id,
                            AgentIds = new AgentIdsCollection { usedAgentRepository.Key },
                            AgentDisplayName = protectedMachineRecoveryPointsInfos.AgentDisplayName
                        });

                    agentsRepositoriesToUpdate.Add(usedAgentRepository.Key, protectedMachineRecoveryPointsInfos.RepositorySummaryInfo.Id);
                }
            }

            // Changes are applied after the loop because writing to a Dictionary while enumerating
            // it throws InvalidOperationException.
            foreach (var agentsRepositoryInfo in agentsRepositoriesToUpdate)
            {
                _usedAgentRepositories[agentsRepositoryInfo.Key] = agentsRepositoryInfo.Value;
            }
        }

        private void CheckForReplicationOnlyRepositories()
        {
            // Seed drive restores skip this check entirely.
            if (Request.IsSeedDrive)
            {
                return;
            }

            var replicationOnlyRepositories = new List<string>();

            // Each repository id is checked once. A repository counts only if it is found in
            // AllReplicationOnlyRepositories and also reports IsReplicationOnly.
            var repositoryIds = Request.AgentsRepositoriesForRestore
                .Select(atr => atr.RepositoryId).Distinct();

            foreach (var repositoryId in repositoryIds)
            {
                IRepository repository;

                if (RepositoriesProvider.AllReplicationOnlyRepositories.TryGetValue(repositoryId, out repository))
                {
                    if (repository.IsReplicationOnly)
                    {
                        replicationOnlyRepositories.Add(repository.Name);
                    }
                }
            }

            // All offending repository names are joined into one exception message, so one failure
            // reports every bad target.
            if (replicationOnlyRepositories.Any())
            {
                var exceptionMessage = SafeFormatter.Format(
                    BackupLocalization.Culture,
                    BackupLocalization.ReplicationOnlyRepositoriesAreNotAllowed,
                    string.Join(", ", replicationOnlyRepositories));

                throw new ReplicationOnlyRepositoryException(exceptionMessage);
            }
        }

        /// <summary>
        /// Built fresh from the current Request on each call, so both job creation and
        /// JobRequestChanged see the latest values.
        /// </summary>
        private RestoreArchiveJobRequest CreateRestoreArchiveJobRequest()
        {
            var restoreJobRequest = Request;

            return new RestoreArchiveJobRequest
            {
                ParentBackgroundJob = this,
                AgentIds = restoreJobRequest.AgentIds,
                CoreId = restoreJobRequest.CoreId,
                BackupId = restoreJobRequest.BackupId,
                Location = restoreJobRequest.Location,
                SlaveCoreId = restoreJobRequest.SlaveCoreId,
                PreviousSegmentIndex = restoreJobRequest.PreviousSegmentIndex,
                ManifestId = restoreJobRequest.ManifestId,
                IsSeedDrive = restoreJobRequest.IsSeedDrive,
                IgnoreArchiveErrors = restoreJobRequest.IgnoreArchiveErrors,
                EnableSafeDataStoring = restoreJobRequest.EnableSafeDataStoring,
                AgentsRepositoriesForRestore = restoreJobRequest.AgentsRepositoriesForRestore
            };
        }

        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "This should not impact the overal archive import process")]
        private void FixAgentRepositoryConfiguration()
        {
            foreach (var agentId in Request.AgentIds)
            {
                IAgent machine;

                if (!AgentsProvider.AllKnownAgents.TryGetValue(agentId, out machine))
                {
                    continue;
                }

                AgentProtectionConfiguration agentProtectionConfiguration;

                try
                {
                    agentProtectionConfiguration = machine.Configuration.OfProtection.Get();
                }
                catch (Exception ex)
                {
                    Logger.DebugException(ex, "Repository configuration cannot be retrieved for the protected machine '{0}'", machine.DisplayName);

                    continue;
                }

                if (agentProtectionConfiguration == null)
                {
                    continue;
                }

                var configuration = agentProtectionConfiguration.StorageConfiguration;

                if (configuration == null)
                {
                    continue;
                }

                if (configuration.RepositoryId != Guid.Empty)
                {
                    continue;
                }

                // With no repository chosen for this agent in the request, its empty assignment is
                // left as is.
                var agentRepositoryRelationship = Request.AgentsRepositoriesForRestore.FirstOrDefault(ar => ar.AgentId == agentId);

                if (agentRepositoryRelationship == null)
                {
                    continue;
                }

                configuration.RepositoryId = agentRepositoryRelationship.RepositoryId;

                machine.Configuration.OfProtection.SetOrUpdateStorageConfiguration(configuration, true);

                Logger.Debug(
                    "Protected machine '{0}' did not have a repository assigned. It was set up to use the repository selected for archive import: '{1}'",
                    machine.DisplayName, agentRepositoryRelationship.RepositoryName);
            }
        }

        /// <summary>
        /// A requested agent found among AllAgents is refreshed only if it is RecoveryPointsOnly.
        /// An agent not found is created as a recovery-points agent only when the core holds at
        /// least one recovery point for it.
        /// </summary>
        private void UpdateRecoveryPointsOnlyAgents()
        {
            foreach (var agentId in Request.AgentIds)
            {
                IAgent machine;

                if (AgentsProvider.AllAgents.TryGetValue(agentId, out machine))
                {
                    if (machine.AgentType == AgentType.RecoveryPointsOnly)
                    {
                        UpdateRecoveryPointsOnlyAgentConfig(agentId, machine);
                    }
                }
                else
                {
                    var configuration = AgentsRecoveryPointsProvider.GetAgentRecoveryPointsInfo(agentId, false);

                    if (configuration.RecoveryPointCount != 0)
                    {
                        var addAgentRequest = new AddRecoveryPointsAgentRequest
                        {
                            AgentRecoveryPointsInfo = configuration
                        };

                        AgentsService.CreateAgent(addAgentRequest);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the core's current recovery point info into the agent's stored settings. A
        /// missing primary or secondary repository summary becomes Guid.Empty, type 0 and an empty
        /// name.
        /// </summary>
        private void UpdateRecoveryPointsOnlyAgentConfig(Guid agentId, IAgent agent)
        {
            var currentAgentRecoveryInfo = AgentsRecoveryPointsProvider.GetAgentRecoveryPointsInfo(agentId, false);

            var newConfig = new AgentRecoveryPointsInfoSettings
            {
                RecoveryPointCount = currentAgentRecoveryInfo.RecoveryPointCount,
                ProtectedDataBytes = currentAgentRecoveryInfo.ProtectedDataBytes,
                NewestDateTimestamp = currentAgentRecoveryInfo.NewestDateTimestamp,
                RepositoryId = currentAgentRecoveryInfo.RepositorySummaryInfo != null ? currentAgentRecoveryInfo.RepositorySummaryInfo.Id : Guid.Empty,
                RepositoryType = currentAgentRecoveryInfo.RepositorySummaryInfo != null ? currentAgentRecoveryInfo.RepositorySummaryInfo.RepositoryType : 0,
                RepositoryName = currentAgentRecoveryInfo.RepositorySummaryInfo != null ? currentAgentRecoveryInfo.RepositorySummaryInfo.RepositoryName : string.Empty,
                SecondaryRepositoryId = currentAgentRecoveryInfo.SecondaryRepositorySummaryInfo != null ? currentAgentRecoveryInfo.SecondaryRepositorySummaryInfo.Id : Guid.Empty,
                SecondaryRepositoryType = currentAgentRecoveryInfo.SecondaryRepositorySummaryInfo != null ? currentAgentRecoveryInfo.SecondaryRepositorySummaryInfo.RepositoryType : 0,
                SecondaryRepositoryName = currentAgentRecoveryInfo.SecondaryRepositorySummaryInfo != null ? currentAgentRecoveryInfo.SecondaryRepositorySummaryInfo.RepositoryName : string.Empty,
                AgentDisplayName = currentAgentRecoveryInfo.AgentDisplayName,
                IsEncryptedByRepository = currentAgentRecoveryInfo.IsEncryptedByRepository,
                IsEC2Instance = currentAgentRecoveryInfo.IsEC2Instance,
                OldestDateTimestamp = currentAgentRecoveryInfo.OldestDateTimestamp
            };

            agent.Configuration.AgentRecoveryPointsInfo.Set(newConfig);
        }

        private void VerifyRestoreContent(RestoreJobRequest request)
        {
            var manifests = new List<BackupManifest> { _coreManifest };

            if (!request.IgnoreArchiveErrors)
            {
                // IgnoreArchiveErrors skips location verification, but the display-name conflict
                // check below still runs.
                BackupHelper.VerifyRestoreLocation(request.Location, request.IsSeedDrive, CancellationToken, manifests);
            }

            // Only requested agents are checked, taken from every manifest in the list.
            var restoreItems = manifests.SelectMany(manifest => manifest.Agents).Select(
                agent => new
                {
                    DisplayName = agent.DisplayName,
                    Id = Guid.Parse(agent.Id),
                }).Where(agent => request.AgentIds.Contains(agent.Id));

            var agentsOnCore = AgentsProvider.AllAgents.Values.Select(agent =>
                new
                {
                    DisplayName = agent.DisplayName,
                    Id = agent.Id,
                }).ToList();

            // A restored agent conflicts when a core agent has its display name with a different
            // id and no core agent has that name with the same id. Restoring "SQL01" with id A
            // conflicts when the core has "SQL01" only as id B, but not when the core also has
            // "SQL01" as id A. Null core names compare as empty.
            var conflictingMachines =
                restoreItems.Where(
                    restoreItem =>
                        agentsOnCore.Any(coreItem => (coreItem.DisplayName ?? string.Empty).Equals(restoreItem.DisplayName) && coreItem.Id != restoreItem.Id) &&
                        !agentsOnCore.Any(coreItem => (coreItem.DisplayName ?? string.Empty).Equals(restoreItem.DisplayName) && coreItem.Id == restoreItem.Id))
                    .Select(restoreItem => restoreItem.DisplayName).ToList();

            if (conflictingMachines.Any())
            {
                // The failure event lists every requested agent found in the manifests, while the
                // exception names only the conflicting ones.
                EventGenerator.GenerateEvent<CoreRestoreFailedEvent, ArchiveEventDetailsInfo>(
                    new ArchiveEventDetailsInfo(string.Join(", ", restoreItems.Select(agent => agent.DisplayName)))
                    {
                        ImportFailureReason = BackupLocalization.SameDisplayNameFailureReason,
                    });

                throw new InvalidBackupTargetException(SafeFormatter.Format(
                    BackupLocalization.Culture,
                    BackupLocalization.DisplayNamesAreAlreadyInUse,
                    request.IsSeedDrive ? BackupLocalization.SeedDrive : BackupLocalization.BackupLowerCase,
                    string.Join(", ", conflictingMachines)));
            }
        }
        #endregion
    }
}
