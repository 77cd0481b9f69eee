/*
 * Deletes, locks, checks and exports recovery points for agents, and keeps the recovery point
 * store and local mounts in step with repository status. Initialize wires repository add, delete
 * and status-change events to private handlers and registers a nightly check job whose start
 * routine, agent filter and settings accessors are private methods here. Delete requests pass
 * through repository existence, readiness and maintenance-wait steps before being pushed to the
 * background job service, and a continuation on each delete job raises AgentRecoveryPointsDeleted.
 * The nightly check builds one check request per agent from the newest recovery point of each
 * protection group. Status events reach this class only after Initialize has run, and Dispose
 * detaches the shared handler from each repository.
 */
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Repositories;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.RecoveryPointCheck;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Checks;
using Replay.Core.Contracts.RecoveryPoints.ExportJobs;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.Configuring;
using Replay.Core.Implementation.GlobalSync;
using Replay.Core.Implementation.RecoveryPoints.DeleteJobs;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;
using Replay.ServiceHost.Implementation.Configuration;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.ServiceModel;
using System.Threading;

namespace Replay.Core.Implementation.RecoveryPoints
{
    /// <summary>
    /// Global settings are RecoveryPointsCheckSettings and per-agent settings are
    /// AgentRecoveryPointCheckSettings; the base class reaches the per-agent configurator through
    /// SelectConfigurator.
    /// </summary>
    [SuppressMessage(
        "Microsoft.Maintainability",
        "CA1506:AvoidExcessiveClassCoupling",
        Justification = "To do")]
    public class RecoveryPointsService : AgentsConfigurableService<RecoveryPointsCheckSettings, AgentRecoveryPointCheckSettings>, IRecoveryPointsService
    {

        /// <summary>
        /// Key passed to the base constructor and used by GetRecoveryPointsCheckSettings and
        /// SetRecoveryPointsCheckSettings; the nightly settings accessors fall back to it when the
        /// agent id is Guid.Empty.
        /// </summary>
        public const string RecoveryPointsCheckConfiguration = "RecoveryPointsCheck";

        private readonly IRepositoriesProvider _repositoriesProvider;
        private readonly IAgentsProvider _agentsProvider;
        private readonly IBackgroundJobService _backgroundJobService;
        private readonly IBackgroundJobsProvider _backgroundJobsProvider;
        /// <summary>
        /// Kept as one delegate instance so the same reference can be removed again in
        /// RepositoryCollectionChanged and Dispose; removing a newly built lambda would not match
        /// the subscribed one and would leave it attached.
        /// </summary>
        private readonly EventHandler<RepositoryStatusChangedEventArgs> _changedHandler;
        private readonly IVolatileVolumeImagesRegistryService _volatileVolumeImagesRegistryService;
        private readonly INightlyJobsService _nightlyJobsService;
        private readonly IConfigurationService _configurationService;
        /// <summary>
        /// Used both to gate deletes (readiness check and maintenance wait) and to choose between
        /// cleaning and dismounting local mounts when a repository goes unavailable.
        /// </summary>
        private readonly IRepositoriesMaintenanceManager _repositoriesMaintenanceManager;
        private readonly IAgentsRecoveryPointsProvider _agentsRecoveryPointsProvider;
        private readonly IRecoveryPointsStorage _recoveryPointsStorage;
        private readonly IEventGenerator _eventGenerator;
        private readonly ILocalMountService _localMountService;
        private readonly IRecoveryPointsCheckHelper _recoveryPointsCheckHelper;
        private readonly IVolumeImageDeleterFactory _volumeImageDeleterFactory;

        /// <summary>
        /// Only stores dependencies; no event subscriptions exist until Initialize is called.
        /// </summary>
        public RecoveryPointsService(
            IConfigurationService configurationService,
            IRepositoriesProvider repositoriesProvider,
            IAgentsProvider agentsProvider,
            IBackgroundJobService backgroundJobService,
            IVolatileVolumeImagesRegistryService volatileVolumeImagesRegistryService,
            INightlyJobsService nightlyJobsService,
            IRecoveryPointsStorage recoveryPointsStorage,
            IRepositoriesMaintenanceManager repositoriesMaintenanceManager,
            IAgentsRecoveryPointsProvider agentsRecoveryPointsProvider,
            IEventGenerator eventGenerator,
            IBackgroundJobsProvider backgroundJobsProvider,
            ILocalMountService localMountService,
            IRecoveryPointsCheckHelper recoveryPointsCheckHelper,
            IVolumeImageDeleterFactory volumeImageDeleterFactory)
            : base(agentsProvider, configurationService, RecoveryPointsCheckConfiguration, true)
        {
            _configurationService = configurationService;
            _agentsProvider = agentsProvider;
            _recoveryPointsStorage = recoveryPointsStorage;
            _repositoriesMaintenanceManager = repositoriesMaintenanceManager;
            _agentsRecoveryPointsProvider = agentsRecoveryPointsProvider;
            _eventGenerator = eventGenerator;
            _backgroundJobsProvider = backgroundJobsProvider;
            _repositoriesProvider = repositoriesProvider;
            _backgroundJobService = backgroundJobService;
            // Built once here and reused for every repository; the sender is discarded because the
            // event args carry the repository id.
            _changedHandler = (_, e) => OnRepositoryStatusChange(e);
            _volatileVolumeImagesRegistryService = volatileVolumeImagesRegistryService;
            _nightlyJobsService = nightlyJobsService;
            _localMountService = localMountService;
            _recoveryPointsCheckHelper = recoveryPointsCheckHelper;
            _volumeImageDeleterFactory = volumeImageDeleterFactory;
        }

        /// <summary>
        /// Raised from the continuation of every job started through StartDeleteRecoveryPointsJob,
        /// so delete-all, ad hoc and volume image deletes all end in this event.
        /// </summary>
        public event EventHandler<AgentRecoveryPointsDeletedEventArgs> AgentRecoveryPointsDeleted;

        public override void Initialize()
        {
            // Base initialization runs before any repository handler is attached.
            base.Initialize();

            // Both additions and deletions resubscribe every repository, which is how repositories
            // added after startup get _changedHandler; the loop below covers only repositories
            // present now.
            _repositoriesProvider.RepositoryAdded += (sender, e) => RepositoryCollectionChanged();
            _repositoriesProvider.RepositoryDeleted += (sender, e) => RepositoryCollectionChanged();

            foreach (var repository in _repositoriesProvider.AllRepositories.Values)
            {
                repository.RepositoryStatusChanged += _changedHandler;
            }

            // The nightly job framework calls back into this class: StartCheckingRecoveryPoints
            // creates the jobs, GetAgentsSuitableForRecoveryPointsCheck picks agents, and the
            // getter and setter map Guid.Empty to the global settings.
            _nightlyJobsService.RegisterNightlyJob(
                new NightlyJobDescriptor(
                    StartCheckingRecoveryPoints,
                    GetAgentsSuitableForRecoveryPointsCheck,
                    CheckRecoveryPointsNightlyJobSettingsGetter,
                    CheckRecoveryPointsNightlyJobSettingSetter,
                    NightlyJobPriority.Low,
                    new[] { NightlyJobId.RecoveryPointsCheck },
                    true,
                    false,
                    true));
        }

        /// <summary>
        /// Works on a single agent: SingleOrDefault returns Guid.Empty when AgentIds is empty and
        /// throws when it holds more than one id. Returns null when the agent has no repository;
        /// throws InvalidOperationException when the repository is not in the maintained state.
        /// </summary>
        public IBackgroundJob DeleteRecoveryPoints<T>(T request)
            where T : BackgroundJobRequest
        {
            if (!CheckIfRepositoryExists(request.AgentIds.SingleOrDefault()))
            {
                return null;
            }

            CheckIfRepositoryReady(request.AgentIds.SingleOrDefault());
            _repositoriesMaintenanceManager.WaitAgentRepositoryMaintenanceFinished(request.AgentIds.SingleOrDefault());

            // Only delete-all requests get the extra steps below: reuse of an already running
            // delete for the agent and cancellation of its transfers and checks.
            var allRecoveryPoints = request as DeleteAllRecoveryPointsJobRequest;
            if (allRecoveryPoints != null)
            {
                // clear all jobs related to current agent and not finished to prevent race conditions
                var activeDeletes = _backgroundJobsProvider.GetActiveJobs<DeleteAllRecoveryPointsJob>().SingleOrDefault(x => x.Request.AgentIds.Contains(request.AgentIds.SingleOrDefault()));
                // Returning the running job lets a repeated delete-all join it instead of starting
                // a second one; SingleOrDefault expects at most one active delete job per agent.
                if (activeDeletes != null)
                {
                    return activeDeletes;
                }

                // Transfers are matched by SourceAgentId; Cancel is requested and the delete job
                // is pushed right after, without waiting here for the transfers to stop.
                var activeTransfers = _backgroundJobsProvider.GetActiveJobs<ITransferJob>().Where(j => j.SourceAgentId == (request.AgentIds.SingleOrDefault())).ToList();

                if (activeTransfers.Any())
                {
                    activeTransfers.ForEach(transferJob => transferJob.Cancel());
                }

                var activeChecks = _backgroundJobsProvider.GetActiveJobs<Checks.ICheckAgentRecoveryPointsJob>()
                    .Where(j => j.Request.AgentIds.Contains(request.AgentIds.SingleOrDefault())).ToList();

                if (activeChecks.Any())
                {
                    activeChecks.ForEach(checkJob => checkJob.Cancel());
                }
            }

            // Other request types reach this line straight after the readiness check and
            // maintenance wait.
            return StartDeleteRecoveryPointsJob(request);
        }

        /// <summary>
        /// Returns null when storage reports no recovery points for the agent, so callers must
        /// handle a null job.
        /// </summary>
        public IBackgroundJob DeleteAgentRecoveryPoints(Guid agentId)
        {
            if (_recoveryPointsStorage.AgentHasRecoveryPoints(agentId))
            {
                return DeleteRecoveryPoints(new DeleteAllRecoveryPointsJobRequest { AgentIds = new AgentIdsCollection { agentId } });
            }

            return null;
        }

        /// <summary>
        /// Deletes only points stored in non-O3E repositories by limiting Repositories. Example:
        /// points in a regular repository A and an O3E repository B give Repositories = {A}; if
        /// every point is in O3E repositories the method returns null.
        /// </summary>
        public IBackgroundJob DeleteOldRecoveryPoints(Guid agentId)
        {
            var infos = _recoveryPointsStorage.QueryRecoveryPoints(agentId).Select(x => x.Value.GetInfo());

            if (_recoveryPointsStorage.AgentHasRecoveryPoints(agentId) && infos.Any(x => x.RepositoryType != RepositoryType.O3E))
            {
                return DeleteRecoveryPoints(
                    new DeleteAllRecoveryPointsJobRequest
                    {
                        AgentIds = new AgentIdsCollection { agentId },
                        Repositories =
                            new GuidCollection(
                            _recoveryPointsStorage.QueryRecoveryPoints(agentId)
                                .Where(x => x.Value.GetInfo().RepositoryType != RepositoryType.O3E)
                                .Select(x => x.Value.RepositoryId)
                                .Distinct()
                                .ToList())
                    });
            }

            return null;
        }

        /// <summary>
        /// Skips the existence, readiness and maintenance-wait steps used by the other delete paths
        /// and pushes the job directly.
        /// </summary>
        public IBackgroundJob DeleteVolumeImages(DeleteVolumeImagesJobRequest deleteRequest)
        {
            return StartDeleteRecoveryPointsJob(deleteRequest);
        }

        /// <summary>
        /// Unlike the delete-all path there is no existence check; when the agent has no repository
        /// the readiness check passes silently and validation then runs against storage.
        /// </summary>
        public IBackgroundJob DeleteRecoveryPoints(AdHocDeleteRecoveryPointsRequest request)
        {
            CheckIfRepositoryReady(request.AgentIds.SingleOrDefault());
            _repositoriesMaintenanceManager.WaitAgentRepositoryMaintenanceFinished(request.AgentIds.SingleOrDefault());
            ValidateAdHocDeleteRecoveryPointsRequest(request);

            return StartDeleteRecoveryPointsJob(request);
        }

        /// <summary>
        /// Pushed as-is; the nightly check also goes through here, and a null return is treated
        /// there as a failed job creation.
        /// </summary>
        public IBackgroundJob CheckAgentVolumeImages(CheckAgentRecoveryPointsJobRequest checkRequest)
        {
            return _backgroundJobService.PushJobToStart(checkRequest);
        }

        public IBackgroundJob ExportVolumeImagesTree(ExportVolumeImagesTreeJobRequest request)
        {
            return _backgroundJobService.PushJobToStart(request);
        }

        /// <summary>
        /// Every LockForDelete overload ends here, handing the flattened volume images to the
        /// factory together with the volatile image registry and repositories provider.
        /// </summary>
        public IVolumeImageDeleter LockForDelete(IEnumerable<IVolumeImage> volumeImagesToDelete)
        {
            return _volumeImageDeleterFactory.Create(volumeImagesToDelete, _volatileVolumeImagesRegistryService, _repositoriesProvider);
        }

        public IVolumeImageDeleter LockForDelete(IEnumerable<IRecoveryPoint> recoveryPointsToDelete)
        {
            // Flattens each recovery point's volume images into one list so a single deleter
            // covers them all.
            var volumesToLock = new List<IVolumeImage>();
            foreach (var recoveryPoint in recoveryPointsToDelete)
            {
                volumesToLock.AddRange(recoveryPoint.VolumeImages);
            }
            return LockForDelete(volumesToLock);
        }

        public IVolumeImageDeleter LockForDelete(Guid agentId)
        {
            return LockForDelete(_recoveryPointsStorage.QueryRecoveryPoints(agentId).Values);
        }

        public IVolumeImageDeleter LockForDelete(Guid agentId, Guid repositoryId)
        {
            // Narrows the agent's points to one repository, e.g. points in repositories A and B
            // with repositoryId A lock only A's volume images.
            return LockForDelete(_recoveryPointsStorage.QueryRecoveryPoints(agentId).Values.Where(x => x.RepositoryId == repositoryId));
        }

        public RecoveryPointsCheckSettings GetRecoveryPointsCheckSettings()
        {
            return _configurationService.ReadSingleSetting<RecoveryPointsCheckSettings>(RecoveryPointsCheckConfiguration);
        }

        public void SetRecoveryPointsCheckSettings(RecoveryPointsCheckSettings settings)
        {
            _configurationService.WriteSingleSetting(RecoveryPointsCheckConfiguration, settings);
        }

        [SuppressMessage(
            "Microsoft.Usage",
            "CA2213:DisposableFieldsShouldBeDisposed",
            MessageId = "_disposingEvent",
            Justification = "I am not going to dispose it here")]
        protected override void Dispose(bool disposing)
        {
            // Handlers are removed only on explicit disposal; the null check skips the loop when
            // the provider has no repository map.
            if (disposing)
            {
                if (_repositoriesProvider.AllRepositories != null)
                {
                    foreach (var repository in _repositoriesProvider.AllRepositories.Values)
                    {
                        repository.RepositoryStatusChanged -= _changedHandler;
                    }
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Gives the base class the per-agent configurator for recovery point check settings.
        /// </summary>
        protected override IConfigurator<AgentRecoveryPointCheckSettings> SelectConfigurator(IAgentConfigurationController agentConfigurationController)
        {
            return agentConfigurationController.RecoveryPointCheckSettings;
        }

        private void OnAgentRecoveryPointsDeleted(Guid agentId, Guid repositoryId)
        {
            // The null-conditional call skips raising when nobody subscribed; repositoryId is
            // Guid.Empty when the agent had no repository when the job started.
            AgentRecoveryPointsDeleted?.Invoke(this, new AgentRecoveryPointsDeletedEventArgs { AgentId = agentId, RepositoryId = repositoryId });
        }

        /// <summary>
        /// Remove-then-add leaves exactly one subscription per repository, because removing a
        /// handler that is not attached does nothing.
        /// </summary>
        private void RepositoryCollectionChanged()
        {
            foreach (var repository in _repositoriesProvider.AllRepositories.Values)
            {
                // avoid many subscriptions of the same handler
                repository.RepositoryStatusChanged -= _changedHandler;
                repository.RepositoryStatusChanged += _changedHandler;
            }
        }

        /// <summary>
        /// Unavailable statuses hide points of O3E and O3E phantom repositories but remove points
        /// of other repositories; Online shows points again only for O3E and phantom repositories.
        /// Any other status is ignored.
        /// </summary>
        private void OnRepositoryStatusChange(RepositoryStatusChangedEventArgs args)
        {
            switch (args.NewStatus)
            {
                case RepositoryStatus.Offline:
                case RepositoryStatus.ConfigurationError:
                case RepositoryStatus.NotFound:
                case RepositoryStatus.Rejected:
                case RepositoryStatus.Destroyed:
                case RepositoryStatus.Unmounted:
                    if (_repositoriesProvider.O3ERepositories.ContainsKey(args.RepositoryId) || _repositoriesProvider.O3EPhantomRepositories.ContainsKey(args.RepositoryId))
                    {
                        _recoveryPointsStorage.HideForRepository(args.RepositoryId);
                    }
                    else
                    {
                        _recoveryPointsStorage.RemoveForRepository(args.RepositoryId);
                    }

                    // A repository under maintenance only has its local mounts cleaned; otherwise
                    // all its mounts are dismounted.
                    if (_repositoriesMaintenanceManager.IsRepositoryMaintaining(args.RepositoryId))
                    {
                        _localMountService.CleanForRepository(args.RepositoryId);
                    }
                    else
                    {
                        _localMountService.DismountAllForRepository(args.RepositoryId);
                    }

                    break;
                case RepositoryStatus.Online:
                    // Two IO3ERepository types exist in different namespaces, so each is fully
                    // qualified; an id found in both maps triggers ShowForRepository twice.
                    Replay.Core.Contracts.O3E.IO3ERepository o3eRepository;
                    if (_repositoriesProvider.O3ERepositories.TryGetValue(args.RepositoryId, out o3eRepository))
                    {
                        _recoveryPointsStorage.ShowForRepository(args.RepositoryId);
                    }

                    Replay.Core.Contracts.O3E.Phantom.IO3ERepository _;
                    if (_repositoriesProvider.O3EPhantomRepositories.TryGetValue(args.RepositoryId, out _))
                    {
                        _recoveryPointsStorage.ShowForRepository(args.RepositoryId);
                    }

                    break;
            }
        }

        /// <summary>
        /// True only when the agent has a repository; callers use false to return a null job.
        /// </summary>
        private bool CheckIfRepositoryExists(Guid agentId)
        {
            var repository = _agentsRecoveryPointsProvider.GetAgentRepository(agentId);

            if (repository == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Throws when the repository exists but IsRepositoryMaintained returns false; an agent
        /// without a repository passes without error.
        /// </summary>
        private void CheckIfRepositoryReady(Guid agentId)
        {
            var repository = _agentsRecoveryPointsProvider.GetAgentRepository(agentId);

            if (repository != null && !_repositoriesMaintenanceManager.IsRepositoryMaintained(repository.Id))
            {
                throw new InvalidOperationException(RecoveryPointsLocalization.CannotDeleteRecoveryPoints);
            }
        }

        /// <summary>
        /// Uses a half-open range: with StartTime 10:00 and EndTime 12:00, an image created at
        /// 10:00 counts and one created at 12:00 does not. Throws when no image falls in range.
        /// </summary>
        private void ValidateAdHocDeleteRecoveryPointsRequest(AdHocDeleteRecoveryPointsRequest request)
        {
            var volumeImages = _recoveryPointsStorage.QueryRecoveryPoints(request.AgentIds.SingleOrDefault()).Values
               .SelectMany(x => x.VolumeImages)
               .Where(image => image.UtcCreatedTimestamp >= request.StartTime && image.UtcCreatedTimestamp < request.EndTime)
               .ToArray();

            if (!volumeImages.Any())
            {
                throw new InvalidOperationException(RecoveryPointsLocalization.NoVolumesInRange);
            }
        }

        /// <summary>
        /// The repository id is captured before the job is pushed, so the deleted event reports the
        /// repository found at start even if the agent's repository changes while the job runs.
        /// </summary>
        private IBackgroundJob StartDeleteRecoveryPointsJob(BackgroundJobRequest request)
        {
            var repository = _agentsRecoveryPointsProvider.GetAgentRepository(request.AgentIds.SingleOrDefault());
            var repositoryId = repository != null ? repository.Id : Guid.Empty;
            var job = _backgroundJobService.PushJobToStart(request);
            job.ContinueWith(() => OnAgentRecoveryPointsDeleted(request.AgentIds.SingleOrDefault(), repositoryId));
            return job;
        }

        /// <summary>
        /// Builds one check job per eligible agent and returns the ids of the jobs that were
        /// created; agents missing from AllKnownAgents are dropped by the null filter.
        /// </summary>
        private IEnumerable<Guid> StartCheckingRecoveryPoints(CancellationToken cancellationToken, Guid transactionId, ICollection<Guid> agentIds)
        {
            var jobIds = new List<Guid>();

            // 1. Get candidates (agents that are supported and recovery point check is enabled)
            foreach (var agent in agentIds.Select(x =>
                    _agentsProvider.AllKnownAgents.TryGetValue(x, out var localAgent) ?
                        localAgent : null)
                .Where(x => x != null))
            {
                // 2. Create jobs for each agent and prepare volume image ids collections which should be checked
                var settings = agent.Configuration.RecoveryPointCheckSettings.Get();

                // Agents with no settings or with targets set to None are skipped.
                if (settings == null || settings.NightlyRecoveryPointsCheckTargets == RecoveryPointsCheckTargets.None)
                {
                    continue;
                }

                // Null means no protection groups configured; an empty list means groups exist but
                // none has a recovery point. Both cases skip the agent.
                var recoveryPointsGroup = GetAgentProtectionGroupRecoveryPoints(agent);

                if (recoveryPointsGroup == null)
                {
                    continue;
                }

                if (!recoveryPointsGroup.Any())
                {
                    // No recovery point has found - skipping a specific agent
                    continue;
                }

                // Image ids come from one recovery point per protection group, so an image can
                // appear twice when one point is newest for two groups.
                var idsOfVolumeImages = recoveryPointsGroup.SelectMany(rp => rp.VolumeImages.Select(x => x.Id)).ToList();
                if (!idsOfVolumeImages.Any())
                {
                    // No volume image has found - skipping a specific agent
                    continue;
                }

                // We need to map target to vhd vs bdd
                var target = settings.NightlyRecoveryPointsCheckTargets;
                // The helper may narrow or change the configured target for this agent's images; a
                // result of None skips the agent.
                Replay.Core.Contracts.RecoveryPoints.Checks.RecoveryPointsCheckTargets expandedTarget = _recoveryPointsCheckHelper.AdjustRecoveryPointsCheckTargetsBeforeRunningJob(agent.Id, recoveryPointsGroup.SelectMany(rp => rp.VolumeImages), target);

                if (expandedTarget == RecoveryPointsCheckTargets.None)
                {
                    continue;
                }

                // Each request covers a single agent and carries the transaction id so the check
                // can be tied to the nightly run.
                var request = new CheckAgentRecoveryPointsJobRequest
                {
                    AgentIds = { agent.Id },
                    // The check job should stop gracefully when the transaction-job is going to cancel
                    NightlyJobTransactionId = transactionId,
                    Targets = expandedTarget,
                };
                request.VolumeImagesIds.AddRange(idsOfVolumeImages);

                // 3. Start check jobs
                var job = CheckAgentVolumeImages(request);
                // A null job adds no id, so the returned list can be shorter than the number of
                // eligible agents.
                if (job == null)
                {
                    // Failed job creation
                    continue;
                }

                // 4. Return id
                jobIds.Add(job.Id);
            }

            var result = jobIds;

            return result;
        }

        /// <summary>
        /// Collects, per protection group, the newest recovery point that holds any of that group's
        /// volumes; groups without such a point add nothing.
        /// </summary>
        private IEnumerable<IRecoveryPoint> GetAgentProtectionGroupRecoveryPoints(IAgent agent)
        {
            var recoveryPoints = new List<IRecoveryPoint>();
            var protectionGroups = GetAllAgentProtectionGroups(agent);

            // Returns null rather than an empty list when there is no protection configuration or
            // no groups.
            if (protectionGroups == null || !protectionGroups.Any())
            {
                return null;
            }

            foreach (var protectionGroupConfig in protectionGroups)
            {
                var mostRecentRecoveryPoint = GetMostRecentRecoveryPointForAgentProtectionGroup(agent, protectionGroupConfig.VolumeNames);
                if (mostRecentRecoveryPoint != null)
                {
                    recoveryPoints.Add(mostRecentRecoveryPoint);
                }
            }
            return recoveryPoints;
        }

        /// <summary>
        /// Returns the protection groups configured for the agent.
        /// </summary>
        private static IEnumerable<AgentProtectionGroupConfiguration> GetAllAgentProtectionGroups(IAgent agent)
        {
            // The null-conditional yields null when the agent has no protection configuration.
            var protectionConfiguration = agent.Configuration.OfProtection.Get();
            return protectionConfiguration?.ProtectionGroups;
        }

        /// <summary>
        /// Matches volumes by name and orders by UtcCreateTimestamp, newest first; when nothing
        /// matches, a skip event is raised and null is returned.
        /// </summary>
        private IRecoveryPoint GetMostRecentRecoveryPointForAgentProtectionGroup(IAgent agent, IEnumerable<VolumeName> volumes)
        {
            // Returns the latest recovery point that contains at least one volume of the protection group
            var recoveryPoint = _recoveryPointsStorage.QueryRecoveryPoints(agent.Id)
            .Values.Where(rp => rp.VolumeImages.Select(v => v.VolumeName).Intersect(volumes).Any()).OrderByDescending(x => x.UtcCreateTimestamp).FirstOrDefault();

            if (recoveryPoint == null)
            {
                NotifyAgentRecoveryPointCheckSkippedForProtectionGroup(agent.Id, volumes);
            }

            return recoveryPoint;
        }

        private void NotifyAgentRecoveryPointCheckSkippedForProtectionGroup(Guid agentId, IEnumerable<VolumeName> volumes)
        {
            // Volume names are turned into one string through VolumeNameCollection for the event
            // details.
            var volumeNames = (new VolumeNameCollection(volumes)).ToString();
            _eventGenerator.GenerateEvent<NightlyRecoveryPointCheckSkippedEvent, RecoveryPointCheckEventDetailsInfo>(new RecoveryPointCheckEventDetailsInfo(agentId) { VolumeNames = volumeNames });
        }

        /// <summary>
        /// Guid.Empty selects the global settings; any other id reads that agent's own settings
        /// through AllKnownAgents.
        /// </summary>
        private NightlySettings CheckRecoveryPointsNightlyJobSettingsGetter(NightlyJobId nightlyJobId, Guid agentId)
        {
            if (agentId != Guid.Empty)
            {
                return _agentsProvider.AllKnownAgents[agentId].Configuration.RecoveryPointCheckSettings.Get();
            }
            else
            {
                return GetRecoveryPointsCheckSettings();
            }
        }

        /// <summary>
        /// The casts throw InvalidCastException when the settings object is not the type expected
        /// for global or per-agent use.
        /// </summary>
        private void CheckRecoveryPointsNightlyJobSettingSetter(NightlyJobId nightlyJobId, Guid agentId, NightlySettings settings)
        {
            if (agentId != Guid.Empty)
            {
                _agentsProvider.AllKnownAgents[agentId].Configuration.RecoveryPointCheckSettings.Set((AgentRecoveryPointCheckSettings)settings);
            }
            else
            {
                SetRecoveryPointsCheckSettings((RecoveryPointsCheckSettings)settings);
            }
        }

        /// <summary>
        /// Excludes Linux agents and agents of type Sql, Exchange and MailboxRestore; the result is
        /// evaluated lazily each time it is enumerated.
        /// </summary>
        private IEnumerable<Guid> GetAgentsSuitableForRecoveryPointsCheck(NightlyJobId? nightlyJobId)
        {
            return _agentsProvider.AllKnownAgents.Values.Where(x => !IsLinuxAgent(x) && x.AgentType != AgentType.Sql && x.AgentType != AgentType.Exchange && x.AgentType != AgentType.MailboxRestore).Select(a => a.Id);
        }

        /// <summary>
        /// Cached metadata is used first, with metadata read from recovery points as the fallback;
        /// when both are null the agent counts as not Linux and stays eligible.
        /// </summary>
        private bool IsLinuxAgent(IAgent agent)
        {
            var metadata = agent.GetCachedMetadata() ?? _agentsRecoveryPointsProvider.GetLatestMetadataFromRecoveryPoints(agent.Id, true);
            return metadata != null && metadata.OSVersion.IsLinux();
        }
    }
}
