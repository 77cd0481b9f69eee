/*
 * Builds the core's status summary and dashboard views by querying the agent, repository, recovery
 * point, background job, transfer queue, event and mount services passed to the constructor. Each
 * status check tests an ordered list of conditions and returns the first match as Error or
 * Warning, or Ok when none matches; an exception inside a check becomes an Error status carrying
 * the exception message. Dashboard methods project every DVM, O3E DR and O3E Phantom repository
 * into a per-repository record. In each record, the agent count is the distinct union of agents
 * assigned to the repository and agents found in its stored data. Agent records get recovery point
 * figures recomputed from the recovery points provider when the maintenance manager reports the
 * agent's repository as maintained. Event methods wrap each event summary with the background job
 * it references and then append the active jobs; no state is kept beyond the injected services and
 * a static logger.
 */
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System;
using System.Threading;
using Replay.Common.Constants;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Exceptions;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.DataContracts.Filter;
using LogLevel = Replay.Core.Contracts.Events.EventLevel;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.StatusSummary;
using Replay.Core.Contracts.Diagnostics;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.StatusSummary.Resources;
using Replay.Core.Implementation.Transfer.Queuing.Contracts;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Localization.Base.Contracts;
using Replay.ServiceHost.Contracts.Services;
using Replay.ServiceHost.Implementation.Services;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Core.Contracts.O3E;

namespace Replay.Core.Implementation.StatusSummary
{
    /// <summary>
    /// Implementation of <see cref="IStatusSummaryService"/>.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "No problem with coupling here")]
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "No sense to override the base class Dispose.")]
    public class StatusSummaryService : BaseService, IStatusSummaryService
    {
        #region fields

        /// <summary>
        /// Supplies recovery points for repository and agent figures: the DVM path reads their
        /// volume images, while the O3E paths only count them.
        /// </summary>
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly IWhiteLabelingService _whiteLabelingService;
        /// <summary>
        /// Read only to learn which agents have transfers in the queue, so the transfers check can
        /// map them to repositories.
        /// </summary>
        private readonly ITransferQueueService _transferQueueServiceService;
        private readonly IBackgroundJobsProvider _backgroundJobsProvider;
        private readonly ICoreMetadataService _coreMetadataService;
        private readonly ILocalMountService _localMountService;
        private readonly IRepositoriesProvider _repositoriesProvider;
        /// <summary>
        /// Gives each repository its maintenance state for the dashboard, and decides per agent
        /// whether WithRecoveryPoinsPatch recomputes recovery point figures.
        /// </summary>
        private readonly IRepositoriesMaintenanceManager _repositoriesMaintenanceManager;
        /// <summary>
        /// Three agent sets are used: AllAgents for agent dashboard records and single lookups,
        /// AllKnownAgents for mapping agents to repositories in status checks, and ProtectedAgents
        /// for per-repository agent counts.
        /// </summary>
        private readonly IAgentsProvider _agentsProvider;
        private readonly IEventsService _eventsService;
        /// <summary>
        /// Source for GetLatestEvents only; date-based and alert searches go through _eventsService
        /// instead.
        /// </summary>
        private readonly ILatestEventsBuffer _eventsPopper;
        /// <summary>
        /// Holds the services that failed to initialize, with their exceptions, and can retry
        /// starting them.
        /// </summary>
        private readonly IServicesContainer _servicesContainer;

        #endregion // fields

        #region construction and destruction

        /// <summary>
        /// Constructor.
        /// </summary>
        public StatusSummaryService(
             IServicesContainer servicesContainer,
             IEventsService eventsService,
             IAgentsProvider agentsProvider,
             IRepositoriesProvider repositoriesProvider,
             ILocalMountService localMountService,
             ILatestEventsBuffer latestEventsBuffer,
             ICoreMetadataService coreMetadataService,
             IBackgroundJobsProvider backgroundJobsProvider,
             ITransferQueueService transferQueueServiceService,
             IWhiteLabelingService whiteLabelingService,
             IRecoveryPointsProvider recoveryPointsProvider,
             IRepositoriesMaintenanceManager repositoriesMaintenanceManager

         )
        {
            // Each dependency is stored as given with no null check, so a missing one only shows
            // up when a method first uses it.
            _recoveryPointsProvider = recoveryPointsProvider;
            _repositoriesMaintenanceManager = repositoriesMaintenanceManager;
            _backgroundJobsProvider = backgroundJobsProvider;
            _whiteLabelingService = whiteLabelingService;
            _transferQueueServiceService = transferQueueServiceService;
            _backgroundJobsProvider = backgroundJobsProvider;
            _coreMetadataService = coreMetadataService;
            _localMountService = localMountService;
            _repositoriesProvider = repositoriesProvider;
            _eventsPopper = latestEventsBuffer;
            _agentsProvider = agentsProvider;
            _eventsService = eventsService;
            _servicesContainer = servicesContainer;
        }
        #endregion // construction and destruction

        #region IStatusSummaryService

        /// <summary>
        /// Select all dashboard widgets information as part of a status summary.
        /// </summary>
        public StatusSummaryInfo SelectStatusSummary()
        {
            // The four checks run in the listed order: jobs, agents, transfers, repositories. Each
            // catches its own failures and returns an Error status, so one broken provider does
            // not stop the others from being reported.
            return new StatusSummaryInfo
            {
                JobsStatus = SelectJobsStatus(),
                AgentsStatus = SelectAgentsStatus(),
                TransfersStatus = SelectTransfersStatus(),
                RepositoriesStatus = SelectRepositoriesStatus()
            };
        }

        /// <summary>
        /// Select all dashboard information.
        /// </summary>
        public DashboardInfo SelectDashboardInfo()
        {
            // Each ToList forces the lazy projections to run now, so every repository and recovery
            // point query happens inside this call rather than later when the caller enumerates.
            return new DashboardInfo(
                new AgentDashboardInfoCollection(GetAgentsDashboardInfo().ToList()),
                new RepositoriesDashboardInfoCollection(SelectRepositoriesDashboardInfo().ToList()),
                new O3EDRRepositoryDashboardInfoCollection(SelectO3EDRRepositoriesDashboardInfo().ToList()),
                new O3EPhantomRepositoryDashboardInfoCollection(SelectO3EPhantomRepositoriesDashboardInfo().ToList()));
        }

        /// <summary>
        /// Get the dashboard information for all the active (loaded) DVM protected virtual machines.
        /// </summary>
        public RepositoriesDashboardInfoCollection GetDvmRepositoriesDashboardInfo()
        {
            // Uses the same DVM projection as SelectDashboardInfo, materialized here so the
            // queries run during this call.
            return new RepositoriesDashboardInfoCollection(SelectRepositoriesDashboardInfo().ToList());
        }

        /// <summary>
        /// Get the dashboard information for all the active (loaded) O3E DR protected virtual machines.
        /// </summary>
        public O3EDRRepositoryDashboardInfoCollection GetO3EDRRepositoriesDashboardInfo()
        {
            // Materializes the O3E DR projection; a repository that throws while being projected
            // makes this whole call throw, since that path has no catch.
            return new O3EDRRepositoryDashboardInfoCollection(SelectO3EDRRepositoriesDashboardInfo().ToList());
        }

        /// <summary>
        /// Get the dashboard information for all the active (loaded) O3E Phantom protected data.
        /// </summary>
        public O3EPhantomRepositoryDashboardInfoCollection GetO3EPhantomRepositoriesDashboardInfo()
        {
            // Materializes the O3E Phantom projection, which has the same propagation of
            // exceptions as the DR one.
            return new O3EPhantomRepositoryDashboardInfoCollection(SelectO3EPhantomRepositoriesDashboardInfo().ToList());
        }

        /// <summary>
        /// Select the core information.
        /// </summary>
        public CoreSystemInfo SelectCoreSystemInfo()
        {
            // Each mount reported by the local mount service becomes its info object; with no
            // mounts the collection is empty.
            return new CoreSystemInfo(new LocalMountInfoCollection(_localMountService.GetMounts().Select(mount => mount.GetInfo()).ToList()));
        }

        /// <summary>
        /// Select the core events information.
        /// </summary>
        public CoreEventsInfo SelectCoreEventsInfo(DateTime fromDate, uint recordCount)
        {
            // Cached events selected by date and capped at recordCount by the events service go
            // through the shared helper, which attaches job info and active jobs.
            return SelectCoreEventsInfo(_eventsService.SelectCachedEventsByDate(fromDate, recordCount));
        }

        /// <summary>
        /// Get latest buffered events.
        /// </summary>
        public CoreEventsInfo GetLatestEvents()
        {
            // Whatever the buffer returns is wrapped the same way as date-selected events, so both
            // entry points produce the same CoreEventsInfo shape.
            return SelectCoreEventsInfo(_eventsPopper.PopLatestEvents());
        }

        /// <summary>
        /// Get the Core Home.
        /// </summary>
        public CoreHomeInfo SelectCoreHomeInfo()
        {
            // The basic metadata supplies the core id that limits the event search to this core.
            var basicMetadata = _coreMetadataService.GetCurrentBasic();
            // Passes CancellationToken.None, so this metadata request cannot be cancelled from
            // here.
            var summaryMetadata = _coreMetadataService.GetCurrentSummary(CancellationToken.None);
            // Only alert events of this core are requested; the level filter is applied afterwards
            // in memory.
            var searchParameters = new EventSearchParameters()
            {
                CoreIds = new GuidCollection()
                {
                    basicMetadata.Id
                },
                IsAlert = true,
            };

            // Keeps events whose level is Critical or compares above it, then takes the first ten
            // in the order GetEvents returns them. For example, 25 alerts of which 12 are critical
            // yield the first 10 of those 12.
            var criticalEventSummaries = _eventsService
                .GetEvents(searchParameters)
                .Where(x => x.Level >= LogLevel.Critical)
                .Take(10);

            // ToList runs the lazy event query here, once, when the home info is built.
            return new CoreHomeInfo(new EventSummariesCollection(criticalEventSummaries.ToList()))
            {
                CoreSummaryMetadata = summaryMetadata
            };
        }

        /// <summary>
        /// Get the list of services that are currently failing to start.
        /// </summary>
        public FailedServicesInfo SelectFailedServicesInfo()
        {
            // Every failed service contributes one line of the form "key: message", formatted with
            // the current culture.
            var serviceErrors = _servicesContainer.ServicesFailedToInitialize.Select(
                service => string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0}: {1}", service.Key, service.Value.Message)).ToList();

            // Only failures of type ServiceInitializationFailedException carry recommendations.
            // This list can therefore be shorter than serviceErrors, and its entries do not line
            // up with it by index.
            var serviceRecommendations =
                _servicesContainer.ServicesFailedToInitialize.Values.OfType<ServiceInitializationFailedException>()
                    .Select(x => x.Recommendations).ToList();

            return new FailedServicesInfo(serviceErrors, serviceRecommendations);
        }

        /// <summary>
        /// Re-Try to Start Failed services
        /// </summary>
        public void RetryStartFailedServices()
        {
            // Delegates entirely to the services container; nothing about the outcome is returned
            // to the caller.
            _servicesContainer.RetryToStartFailedServices();
        }

        /// <summary>
        /// Selects single agent dashboard information.
        /// </summary>
        public AgentDashboardInfo SelectAgentDashboardInfo(Guid agentId)
        {
            IAgent agent;
            // The lookup uses AllAgents, the same set GetAgentsDashboardInfo lists, so any agent
            // shown on the dashboard can be fetched here by id.
            if (_agentsProvider.AllAgents.TryGetValue(agentId, out agent))
            {
                AgentDashboardInfo info = agent.GetDashboardInfo();
                // The single-agent result gets the same recovery point patch as the full list,
                // keeping both views consistent.
                return WithRecoveryPoinsPatch(info);
            }

            // An unknown id is reported by exception rather than a null result, with the id placed
            // into the localized message.
            throw new AgentNotFoundException(
                SafeFormatter.Format(
                    StatusSummaryLocalization.Culture,
                    StatusSummaryLocalization.AgentNotExistExceptionString,
                    agentId.ToString()));
        }
        #endregion // IStatusSummaryService

        /// <summary>
        /// Static and shared by all instances; the status checks and dashboard builders use it to
        /// record exceptions they swallow.
        /// </summary>
        private static readonly Replay.Logging.ILogger _logger = Replay.Logging.LoggerFactory.Instance.GetCurrentClassLogger();

        #region private

        /// <summary>
        /// Select the repositories status.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification= "Must not let an exception here propagate to the caller due to D-01192")]
        ServiceStatusInfo SelectRepositoriesStatus()
        {
            // Conditions are checked by severity: any repository in error wins over offline ones,
            // and offline ones win over the no-repositories warning.
            try
            {
                // Read once into a local, so the count and the listed names come from the same
                // value.
                var errors = _repositoriesProvider.ErrorRepositories;
                if (errors.Any())
                {
                    // The singular or plural word is chosen from the count, and names are joined
                    // with "','". For example, repositories R1 and R2 give the plural word and the
                    // joined text R1','R2.
                    return new ServiceStatusInfo
                    {
                        Status = ServiceStatus.Error,
                        Message = SafeFormatter.Format(Resources.StatusSummaryLocalization.Culture, Resources.StatusSummaryLocalization.AreInAnErrorStatus,
                            errors.Count() > 1 ? Resources.StatusSummaryLocalization.Repositories : Resources.StatusSummaryLocalization.Repository,
                            string.Join("','", errors.Values.Select(x => x.Name).ToArray()))
                    };
                }

                // Reached only when no repository is in error; the message is built the same way
                // as the error one.
                var offline = _repositoriesProvider.OfflineRepositories;
                if (offline.Any())
                {
                    return new ServiceStatusInfo
                    {
                        Status = ServiceStatus.Warning,
                        Message = SafeFormatter.Format(Resources.StatusSummaryLocalization.Culture, Resources.StatusSummaryLocalization.AreInCurrentlyNotMounted,
                            offline.Count() > 1 ? Resources.StatusSummaryLocalization.Repositories : Resources.StatusSummaryLocalization.Repository,
                            string.Join("','", offline.Values.Select(x => x.Name).ToArray()))
                    };
                }

                // With no repositories at all, the status is a Warning naming the white-labeled
                // core and plural agent product names rather than Ok.
                if (!_repositoriesProvider.AllRepositories.Any())
                {
                    return new ServiceStatusInfo
                    {
                        Status = ServiceStatus.Warning,
                        Message = SafeFormatter.Format(Resources.StatusSummaryLocalization.Culture, Resources.StatusSummaryLocalization.NoRepositoriesCreated,
                            _whiteLabelingService.WhiteLabelingInfo.CoreProductName, _whiteLabelingService.WhiteLabelingInfo.AgentProductNamePlural)
                    };
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and turned into an Error status whose message carries
                // ex.Message, so the summary is still returned.
                _logger.ErrorException(ex, Resources.StatusSummaryLocalization.FailedToGetRepositoriesStatus);
                return new ServiceStatusInfo
                {
                    Status = ServiceStatus.Error,
                    Message = SafeFormatter.Format(Resources.StatusSummaryLocalization.Culture, Resources.StatusSummaryLocalization.RepositoryStatusNotAvailable, ex.Message)
                };
            }

            // Ok is returned only when none of the three conditions matched.
            return new ServiceStatusInfo
            {
                Status = ServiceStatus.Ok
            };
        }

        /// <summary>
        /// Select the jobs status.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification= "Must not let an exception here propagate to the caller due to D-01192")]
        ServiceStatusInfo SelectJobsStatus()
        {
            // Order matters: one failed completed job yields Error even if active jobs are also
            // waiting or paused, and waiting is reported before paused.
            try
            {
                // Job errors.
                if (_backgroundJobsProvider.CompletedJobsInfo.Any(x => x.Status == Replay.Reporting.Contracts.JobStatus.Failed))
                {
                    return new ServiceStatusInfo
                    {
                        Status = ServiceStatus.Error,
                        Message = StatusSummaryLocalization.RecentJobsFailed
                };
                }

                // Job warnings.
                if (_backgroundJobsProvider.ActiveJobs.Any(x => x.Status == Replay.Reporting.Contracts.JobStatus.Waiting))
                {
                    return new ServiceStatusInfo
                    {
                        Status = ServiceStatus.Warning,
                        Message = StatusSummaryLocalization.RecentJobsOnWaitingStatus
                    };
                }

                if (_backgroundJobsProvider.ActiveJobs.Any(x => x.Status == Replay.Reporting.Contracts.JobStatus.Paused))
                {
                    return new ServiceStatusInfo
                    {
                        Status = ServiceStatus.Warning,
                        Message = StatusSummaryLocalization.RecentJobsOnPausedStatus
                    };
                }

            }
            catch (Exception e)
            {
                // Logs and converts the failure into an Error status instead of letting it reach
                // SelectStatusSummary.
                _logger.ErrorException(e, "Failed to get jobs status; the caller will not receive accurate jobs status information");
                return new ServiceStatusInfo
                {
                    Status = ServiceStatus.Error,
                    Message = SafeFormatter.Format(Resources.StatusSummaryLocalization.Culture, Resources.StatusSummaryLocalization.JobsStatusNotAvailable, e.Message)
                };
            }

            // Ok when no completed job failed and no active job is waiting or paused, which
            // includes having no jobs at all.
            return new ServiceStatusInfo { Status = ServiceStatus.Ok };
        }

        /// <summary>
        /// Select the transfers status.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification= "Must not let an exception here propagate to the caller due to D-01192")]
        ServiceStatusInfo SelectTransfersStatus()
        {
            try
            {
                // Counts only completed jobs whose request is a TransferJobRequest and whose
                // status is Failed; a single such job makes the whole transfer status Error.
                var candidateRepositories = _backgroundJobsProvider.CompletedJobsInfo.Where(x => x.Request is TransferJobRequest && x.Status == Replay.Reporting.Contracts.JobStatus.Failed);
                if (candidateRepositories.Any())
                {
                    return new ServiceStatusInfo
                    {
                        Status = ServiceStatus.Error,
                        Message = StatusSummaryLocalization.RecentTransfersFailed
                    };
                }

                // Maps each queued transfer to the repository id of its agent. Entries for agents
                // missing from AllKnownAgents are dropped by the ContainsKey filter before the
                // indexer runs, and agents without a repository are skipped. Duplicate ids remain,
                // and Intersect below removes them.
                var agentRepoIds = _transferQueueServiceService.AllEntriesInfo
                        .Select(t => t.AgentId)
                        .Where(_agentsProvider.AllKnownAgents.ContainsKey)
                        .Select(x => _agentsProvider.AllKnownAgents[x])
                        .Where(a => a.Repository != null)
                        .Select(a => a.Repository.Id)
                        .ToList();

                // is transfers for repository is suspended because the repository is offline?
                if (agentRepoIds.Intersect(_repositoriesProvider.OfflineRepositories.Select(r => r.Key)).Any())
                {
                    // Offline is tested before error, so a queue touching both an offline and an
                    // erroring repository reports this Warning rather than the Error below.
                    return new ServiceStatusInfo
                    {
                        Status = ServiceStatus.Warning,
                        Message = StatusSummaryLocalization.TransfersAreSuspendedOffline
                    };
                }

                // is transfers for repository is suspended because the repository has an error
                if (agentRepoIds.Intersect(_repositoriesProvider.ErrorRepositories.Select(r => r.Key)).Any())
                {
                    // Reached only when no queued agent's repository is offline but at least one
                    // is in error.
                    return new ServiceStatusInfo
                    {
                        Status = ServiceStatus.Error,
                        Message = StatusSummaryLocalization.TransfersAreSuspendedError
                    };
                }
            }
            catch (Exception e)
            {
                // Logs and returns an Error status carrying the exception message instead of
                // propagating.
                _logger.ErrorException(e, "Failed to get transfers status; the caller will not receive accurate transfers status information");
                return new ServiceStatusInfo
                {
                    Status = ServiceStatus.Error,
                    Message = SafeFormatter.Format(Resources.StatusSummaryLocalization.Culture, Resources.StatusSummaryLocalization.TransfersStatusNotAvailable, e.Message)
                };
            }
            // Ok when no transfer job failed and no queued agent's repository is offline or in
            // error; an empty queue therefore gives Ok.
            return new ServiceStatusInfo { Status = ServiceStatus.Ok };
        }

        /// <summary>
        /// Select the agents status.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification= "Must not let an exception here propagate to the caller due to D-01192")]
        ServiceStatusInfo SelectAgentsStatus()
        {
            try
            {
                // Collects the repository id of every known agent that has one. Ids repeat when
                // several agents share a repository, which the Intersect calls below absorb.
                var repoIds = _agentsProvider.AllKnownAgents.Values.Where(a => a.Repository != null).Select(a => a.Repository.Id).ToArray();

                // agent recovery points are not accessible because repository is offline?
                if (repoIds.Intersect(_repositoriesProvider.OfflineRepositories.Select(r => r.Key)).Any())
                {
                    // Offline is tested before error here too, so one offline repository hides the
                    // Error status of another repository in error.
                    return new ServiceStatusInfo
                    {
                        Status = ServiceStatus.Warning,
                        Message = SafeFormatter.Format(Resources.StatusSummaryLocalization.Culture, Resources.StatusSummaryLocalization.RecoveryPointsNotAvailableByOffline,
                            _whiteLabelingService.WhiteLabelingInfo.AgentProductNamePlural)
                    };
                }

                // agent recovery points are not accessible because repository has an error
                if (repoIds.Intersect(_repositoriesProvider.ErrorRepositories.Select(r => r.Key)).Any())
                {
                    // Error is reported only when no agent's repository is offline and at least
                    // one is in error.
                    return new ServiceStatusInfo
                    {
                        Status = ServiceStatus.Error,
                        Message = SafeFormatter.Format(Resources.StatusSummaryLocalization.Culture, Resources.StatusSummaryLocalization.RecoveryPointsNotAvailableByError,
                            _whiteLabelingService.WhiteLabelingInfo.AgentProductNamePlural)
                    };
                }
            }
            catch (Exception e)
            {
                // The failure message also names the agent product in plural, so building it reads
                // the white labeling service again inside the catch.
                _logger.ErrorException(e, "Failed to get agents status; the caller will not receive accurate agents status information");
                return new ServiceStatusInfo
                {
                    Status = ServiceStatus.Error,
                    Message =
                        SafeFormatter.Format(Resources.StatusSummaryLocalization.Culture, Resources.StatusSummaryLocalization.AgentsStatusNotAvailable, _whiteLabelingService.WhiteLabelingInfo.AgentProductNamePlural, e.Message)
                };
            }
            // Ok when no agent points at an offline or erroring repository, including when no
            // agent has a repository.
            return new ServiceStatusInfo { Status = ServiceStatus.Ok };
        }

        /// <summary>
        /// Get the dashboard information for all the active (loaded) DVM protected virtual machines.
        /// </summary>
        private IEnumerable<RepositoryDashboardInfo> SelectRepositoriesDashboardInfo()
        {
            // Lazy projection: each repository is processed only when the result is enumerated. A
            // repository whose info cannot be built yields a null element, since
            // SelectRepositoryDashboardInfo returns null on failure and nothing here filters it.
            return _repositoriesProvider.DvmRepositories.Values.Select(SelectRepositoryDashboardInfo);
        }

        /// <summary>
        /// Selects the dashboard information for the given repository.
        /// </summary>
        /// <param name="repository">The repository to select information from.</param>
        /// <returns>The repository dashboard info.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification= "Must not let an exception here propagate to the caller due to D-01192")]
        RepositoryDashboardInfo SelectRepositoryDashboardInfo(IRepository repository)
        {
            try
            {
                // Queries the repository's recovery points, passing true, and flattens all their
                // volume images; this array drives the agent count, recovery point count and
                // protected size below.
                var allvolumeImages = _recoveryPointsProvider.QueryRecoveryPoints(repository, true).Values.SelectMany(rp => rp.VolumeImages).ToArray();

                // BytesUsed is capacity minus available, e.g. 100 GB capacity and 40 GB available
                // give 60 GB. DeduplicationRatio is hits over hits plus misses, e.g. 30 and 10
                // give 0.75; with no lookups it is 0, avoiding a division by zero.
                var repostatus = new RepositoryDashboardInfo
                {
                    Id = repository.Id,
                    Name = repository.Name,
                    Status = repository.Status,
                    BytesFree = repository.TotalAvailable,
                    BytesUsed = repository.TotalCapacity - repository.TotalAvailable,
                    RepositoryMaintenanceState = _repositoriesMaintenanceManager.GetRepositoryMaintenanceState(repository.Id),
                    CompressionRatio = repository.Statistics.CompressionRatio,
                    DeduplicationRatio = (repository.Statistics.DedupeHits + repository.Statistics.DedupeMisses) > 0 ?
                                                    ((double)(repository.Statistics.DedupeHits) / (double)(repository.Statistics.DedupeHits + repository.Statistics.DedupeMisses)) : 0,
                    IsRepositoryFrozen = repository.IsFrozen
                };

                // Agents currently assigned to this repository, excluding the OracleRac agent
                // type; evaluated lazily when counted below.
                var agentMapping = _agentsProvider.ProtectedAgents.Values.Where(x => x.Repository != null && x.Repository.Id == repository.Id && x.AgentType != AgentType.OracleRac).Select(y => y.Id);
                // Agents that own volume images in this repository, whether or not they are still
                // assigned to it.
                var agentMapping2 = allvolumeImages.Select(rp => rp.AgentId);

                // Both sources are merged and each agent counted once. For example, assigned
                // agents A and B plus stored images from B and C give 3.
                repostatus.AgentCount = (ulong)(agentMapping.Concat(agentMapping2)).Distinct().Count();

                // Resolves each volume image back to its recovery point by id and drops ids for
                // which the provider returns null. Distinct then merges images of one recovery
                // point into a single entry, by the equality of the returned objects.
                var allrps = allvolumeImages.Select(vi=>_recoveryPointsProvider.SafeGetRecoveryPoint(vi.RecoveryPointId)).Where(x=>x != null).Distinct().ToArray();
                // Hidden recovery points are left out of the count, but their volume images still
                // add to ProtectedDataBytes.
                repostatus.RecoveryPointCount = (ulong)allrps.Count(x => !x.IsHidden);
                // Image sizes are summed as long and then cast to ulong.
                repostatus.ProtectedDataBytes = (ulong)allvolumeImages.Sum(vi => (long)vi.Size);

                return repostatus;

            }
            catch (Exception ex)
            {
                // The failing repository's name is logged and null returned, so one bad repository
                // does not abort the enumeration of the others.
                _logger.ErrorException(ex, "Exception generating repositories dashboard info for repository '{0}'", repository.Name);
                return null;
            }
        }

        private IEnumerable<O3EDRRepositoryDashboardInfo> SelectO3EDRRepositoriesDashboardInfo()
        {
            // The method group resolves to the one-argument overload taking an IO3ERepository; the
            // projection stays lazy until the caller enumerates it.
            var result = _repositoriesProvider.O3ERepositories.Values.Select(SelectO3EDRRepositoriesDashboardInfo);
            return result;
        }

        private IEnumerable<O3EPhantomRepositoryDashboardInfo> SelectO3EPhantomRepositoriesDashboardInfo()
        {
            // The method group resolves to the one-argument overload taking the Phantom
            // IO3ERepository; the projection stays lazy like the DR one.
            var result = _repositoriesProvider.O3EPhantomRepositories.Values.Select(SelectO3EPhantomRepositoriesDashboardInfo);
            return result;
        }

        /// <summary>
        /// Builds a Phantom record from the repository's info, configuration and statistics. Unlike
        /// the DVM path there is no try/catch, so an exception here propagates out of the
        /// enumeration.
        /// </summary>
        O3EPhantomRepositoryDashboardInfo SelectO3EPhantomRepositoriesDashboardInfo(Replay.Core.Contracts.O3E.Phantom.IO3ERepository repository)
        {
            // Only the number of these recovery points is used; their contents are not read.
            var allVmRecoveryPoints = _recoveryPointsProvider.QueryRecoveryPoints(repository, true).Values.ToList();
            RepositoryStats repositoryStats = repository.Statistics;
            Replay.Core.Contracts.O3E.Phantom.O3ERepositoryInfo repositoryInfo = repository.RepositoryInfo;
            Replay.Core.Contracts.O3E.Phantom.O3ERepositoryConfiguration repositoryConfiguration = repository.Configuration;

            // Space figures come from the repository info and ratios come straight from its
            // statistics; this record also carries TotalSavingsRatio, which the DR record does
            // not.
            var repostatus = new O3EPhantomRepositoryDashboardInfo
            {
                Id = repository.Id,
                RepositoryStatus = repository.Status,
                DisplayName = repositoryConfiguration.DisplayName,
                HostName = repositoryInfo.HostName,
                TotalSize = repositoryInfo.TotalSize,
                FreeSpace = repositoryInfo.FreeSpace,
                UsedSpace = repositoryInfo.UsedSpace,
                CompressionRatio = repositoryStats.CompressionRatio,
                DeduplicationRatio = repositoryStats.DeduplicationRatio,
                TotalSavingsRatio = repositoryStats.TotalSavingsRatio,
                IsRepositoryFrozen = repository.IsFrozen,
                VersionInfo = repository.ServerVersionInfo
            };

            repostatus.RecoveryPointsCount = (ulong)allVmRecoveryPoints.Count;
            // Protected data is the snapshot registry's total snapshot size, or 0 when the
            // repository has no registry.
            repostatus.ProtectedData = (ulong)(repository.VolumeSnapshotRegistry != null ? (long)repository.VolumeSnapshotRegistry.SnapshotsSize : 0);

            // Assigned agents are selected with the same filter as the DVM path, OracleRac
            // excluded.
            var allProtectedAgents = _agentsProvider.ProtectedAgents.Values.Where(
                x => x.Repository != null && x.Repository.Id == repository.Id
                && x.AgentType != AgentType.OracleRac);
            var agentMapping = allProtectedAgents.Select(y => y.Id);

            // Stored agents come from the snapshot registry, or an empty list when there is none,
            // so the count below still works.
            IEnumerable<Guid> storedAgents = repository.VolumeSnapshotRegistry != null ? repository.VolumeSnapshotRegistry.GetStoredAgents() : new List<Guid>();

            // Same union-and-distinct agent count as the DVM path, with the registry's stored
            // agents in place of volume image owners.
            repostatus.AgentCount = (ulong)(agentMapping.Concat(storedAgents)).Distinct().Count();
            return repostatus;
        }


        /// <summary>
        /// DR counterpart of the Phantom builder, with the same steps and the same lack of a
        /// try/catch, but without TotalSavingsRatio.
        /// </summary>
        O3EDRRepositoryDashboardInfo SelectO3EDRRepositoriesDashboardInfo(IO3ERepository repository)
        {
            var allVmRecoveryPoints = _recoveryPointsProvider.QueryRecoveryPoints(repository, true).Values.ToList();
            RepositoryStats repositoryStats = repository.Statistics;
            O3ERepositoryInfo repositoryInfo = repository.RepositoryInfo;
            O3ERepositoryConfiguration repositoryConfiguration = repository.Configuration;

            var repostatus = new O3EDRRepositoryDashboardInfo
            {
                Id = repository.Id,
                RepositoryStatus = repository.Status,
                DisplayName = repositoryConfiguration.DisplayName,
                HostName = repositoryInfo.HostName,
                TotalSize = repositoryInfo.TotalSize,
                FreeSpace = repositoryInfo.FreeSpace,
                UsedSpace = repositoryInfo.UsedSpace,
                CompressionRatio = repositoryStats.CompressionRatio,
                DeduplicationRatio = repositoryStats.DeduplicationRatio,
                IsRepositoryFrozen = repository.IsFrozen,
                VersionInfo = repository.ServerVersionInfo
            };

            repostatus.RecoveryPointsCount = (ulong)allVmRecoveryPoints.Count;
            // Falls back to 0 when the repository has no snapshot registry, as in the Phantom
            // builder.
            repostatus.ProtectedData = (ulong)(repository.VolumeSnapshotRegistry != null ? (long)repository.VolumeSnapshotRegistry.SnapshotsSize : 0);

            var allProtectedAgents = _agentsProvider.ProtectedAgents.Values.Where(
                x => x.Repository != null && x.Repository.Id == repository.Id
                && x.AgentType != AgentType.OracleRac);
            var agentMapping = allProtectedAgents.Select(y => y.Id);

            IEnumerable<Guid> storedAgents = repository.VolumeSnapshotRegistry != null ? repository.VolumeSnapshotRegistry.GetStoredAgents() : new List<Guid>();

            // Each agent found both as assigned and as stored is counted once.
            repostatus.AgentCount = (ulong)(agentMapping.Concat(storedAgents)).Distinct().Count();
            return repostatus;
        }


        /// <summary>
        /// Gets information for all local agents and known agents running on clients.
        /// </summary>
        private IEnumerable<AgentDashboardInfo> GetAgentsDashboardInfo()
        {
            // Every agent in AllAgents yields its own dashboard info, then passes through
            // WithRecoveryPoinsPatch; nothing runs until SelectDashboardInfo calls ToList.
            return _agentsProvider.AllAgents.Values.Select(x => x.GetDashboardInfo()).Select(WithRecoveryPoinsPatch);
        }

        /// <summary>
        /// Adds recovery points dashboard info because it's not stored in SQL (Catalog) database.
        /// </summary>
        private AgentDashboardInfo WithRecoveryPoinsPatch(AgentDashboardInfo info)
        {
            // Figures are recomputed only when the maintenance manager reports the agent's
            // repository as maintained; otherwise the info is returned unchanged, as
            // GetDashboardInfo filled it.
            if (_repositoriesMaintenanceManager.IsAgentRepositoryMaintained(info.Id))
            {
                // The agent's recovery points are materialized once so the aggregates below reuse
                // a single query.
                var rps = _recoveryPointsProvider.QueryRecoveryPoints(info.Id).Values.ToArray();

                // Hidden recovery points are excluded from the count, but their volume images
                // still add to ProtectedDataBytes.
                info.RecoveryPointCount = (uint)rps.Count(x => !x.IsHidden);
                info.ProtectedDataBytes = (ulong)rps.SelectMany(rp => rp.VolumeImages).Sum(vi => (long)vi.Size);
                // With no recovery points both timestamps become DateTime.MinValue. Otherwise they
                // are the oldest and newest creation times, e.g. points created at 01:00 and 05:00
                // UTC give 01:00 and 05:00.
                info.OldestRecoveryPointUtcCreateTimestamp = rps.Any() ? rps.Min(rp => rp.UtcCreateTimestamp) : DateTime.MinValue;
                info.NewestRecoveryPointUtcCreateTimestamp = rps.Any() ? rps.Max(rp => rp.UtcCreateTimestamp) : DateTime.MinValue;
                // Keeps an existing repository name. Otherwise it takes the repository name of the
                // first volume image of the first recovery point that has any images, and with no
                // recovery points it uses the localized Missing text.
                info.RepositoryName = !string.IsNullOrEmpty(info.RepositoryName) ? info.RepositoryName : rps.Any() ? rps.First(x => x.VolumeImages.Any()).VolumeImages.First().RepositoryInfo.RepositoryName : Resources.StatusSummaryLocalization.Missing;

                // Each counter rises once per recovery point carrying its flag. A point with
                // several flags adds to several counters, and the counts add onto whatever values
                // info already held.
                foreach (var rp in rps)
                {
                    if (rp.State.HasFlag(RecoveryPointComponentStates.Required))
                    {
                        info.RequiredChecksCount += 1;
                    }
                    if (rp.State.HasFlag(RecoveryPointComponentStates.Verified))
                    {
                        info.PassedChecksCount += 1;
                    }
                    if (rp.State.HasFlag(RecoveryPointComponentStates.Failed))
                    {
                        info.FailedChecksCount += 1;
                    }
                    if (rp.State.HasFlag(RecoveryPointComponentStates.VerificationUnknown))
                    {
                        info.InconsistentRecoveryPointsCount += 1;
                    }
                }
            }
            return info;
        }

        /// <summary>
        /// Helper method for getting core events info.
        /// </summary>
        private CoreEventsInfo SelectCoreEventsInfo(IEnumerable<EventSummary> events)
        {
            // A fresh result is built per call, so the events of one call never mix with those of
            // another.
            var info = new CoreEventsInfo();
            foreach(var eventSummary in events)
            {
                var statusSummary = new StatusEventSummary
                {
                    EventSummary = eventSummary
                };

                // A job lookup is attempted only when event details exist and carry a job id that
                // is set and not Guid.Empty.
                if (eventSummary.EventDetailsInfo != null && eventSummary.EventDetailsInfo.JobId.HasValue && eventSummary.EventDetailsInfo.JobId.Value != Guid.Empty)
                {
                    try
                    {
                        // An ArgumentException from the lookup is logged as a warning and leaves
                        // BackgroundJobInfo unset; any other exception propagates to the caller.
                        statusSummary.BackgroundJobInfo = _backgroundJobsProvider.GetInfoById(eventSummary.EventDetailsInfo.JobId.Value);
                    }
                    catch (ArgumentException)
                    {
                        _logger.Warn("Cannot get info about the job with id {0}.", eventSummary.EventDetailsInfo.JobId.Value);
                    }
                }

                // Every event is added in input order, whether or not job info was found.
                info.StatusEventsInfo.Add(statusSummary);
            }
            // After all events, every currently active job is appended, regardless of which events
            // were passed in.
            info.ActiveJobsInfo.AddRange(_backgroundJobsProvider.ActiveJobs.Select(x => x.SelectInfo()));
            return info;
        }
        #endregion // private
    }
}
