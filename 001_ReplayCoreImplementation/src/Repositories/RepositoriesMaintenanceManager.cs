/*
 * Tracks repository maintenance with wait handles so callers can block until one repository, an
 * agent's repository, or every repository has finished. Each repository object gets its own
 * ManualResetEvent, reset when maintenance starts and set when it finishes, while a shared event
 * is set only once every tracked repository event is set. Before any wait on repository
 * maintenance, callers first block until both repository kinds (O3E and Dvm) report initialized or
 * report that none are expected. One cancellation source ends every wait at once, and waiters then
 * get an OperationCanceledException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using ParallelExtensionsExtras.Extensions;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.Repositories
{
    public sealed class RepositoriesMaintenanceManager : IRepositoriesMaintenanceManager, IDisposable
    {
        /// <summary>
        /// Starts unset; set either when all Dvm repositories are initialized or when none are
        /// expected. Waits on maintenance pass through this gate first.
        /// </summary>
        private readonly ManualResetEvent _dvmRepositoriesInitializedEvent;
        /// <summary>
        /// Same gate as the Dvm event, for O3E repositories.
        /// </summary>
        private readonly ManualResetEvent _o3eRepositoriesInitializedEvent;
        /// <summary>
        /// Keyed by the repository object rather than its id; an entry exists only after
        /// maintenance has started or finished for that repository, or after a wait on it.
        /// </summary>
        private ConcurrentDictionary<IRepository, ManualResetEvent> _maintainingRepositoriesFinishedEvents = new ConcurrentDictionary<IRepository, ManualResetEvent>();
        /// <summary>
        /// Starts set, so with no repositories expected, waiting for all of them returns at once.
        /// </summary>
        private ManualResetEvent _allRepositoriesMaintainedEvent;
        private readonly IBackgroundJobsProvider _backgroundJobsProvider;
        private readonly IRepositoriesProvider _repositoriesProvider;
        private readonly IAgentsProvider _agentsProvider;
        /// <summary>
        /// Cancelled once and never reset, so after StopWaitingForMaintenanceToFinish every later
        /// wait throws right away.
        /// </summary>
        private readonly CancellationTokenSource _waitingForMaintenanceCts;

        public RepositoriesMaintenanceManager(IRepositoriesProvider repositoriesProvider, IBackgroundJobsProvider backgroundJobsProvider, IAgentsProvider agentsProvider)
        {
            _repositoriesProvider = repositoriesProvider;
            _backgroundJobsProvider = backgroundJobsProvider;
            _agentsProvider = agentsProvider;
            _waitingForMaintenanceCts = new CancellationTokenSource();
            _allRepositoriesMaintainedEvent = new ManualResetEvent(true);
            _o3eRepositoriesInitializedEvent = new ManualResetEvent(false);
            _dvmRepositoriesInitializedEvent = new ManualResetEvent(false);
        }

        ~RepositoriesMaintenanceManager()
        {
            Dispose(false);
        }

        public event EventHandler<RepositoryMaintainedEventArgs> RepositoryMaintained;

        public bool IsAllRepositoriesMaintained => _allRepositoriesMaintainedEvent.WaitOne(0);

        /// <summary>
        /// False when no event exists yet for the repository. An unknown id throws
        /// InvalidOperationException via GetRepository.
        /// </summary>
        public bool IsRepositoryMaintained(Guid repositoryId) => _maintainingRepositoriesFinishedEvents.TryGetValue(GetRepository(repositoryId), out var ev) && ev.WaitOne(0);

        public bool IsRepositoryMaintaining(Guid repositoryId) => _maintainingRepositoriesFinishedEvents.TryGetValue(GetRepository(repositoryId), out var ev) && !ev.WaitOne(0);

        /// <summary>
        /// An agent that is unknown or has no repository falls back to the all-repositories state.
        /// </summary>
        public bool IsAgentRepositoryMaintained(Guid agentId)
        {
            if (_agentsProvider.AllKnownAgents.TryGetValue(agentId, out IAgent agent) && agent.Repository != null)
            {
                return IsRepositoryMaintained(agent.Repository.Id);
            }

            return IsAllRepositoriesMaintained;
        }

        public void WaitRepositoryMaintenanceFinished(Guid repositoryId)
        {
            WaitForRepositoriesToInitialized();
            // Adds the event when missing, in the unset state, so waiting on a repository whose
            // maintenance has not started blocks until it is finished.
            WaitUntilTimeoutOrCanceled(GetOrAddRepositoryMaintenanceFinishedEvent(repositoryId), _waitingForMaintenanceCts.Token, TimeSpan.FromMilliseconds(Timeout.Infinite));
        }

        public void WaitAgentRepositoryMaintenanceFinished(Guid agentId)
        {
            if (_agentsProvider.AllKnownAgents.TryGetValue(agentId, out IAgent agent) && agent.Repository != null)
            {
                WaitRepositoryMaintenanceFinished(agent.Repository.Id);
            }
            else
            {
                WaitForMaintenanceOfAllRepositoriesFinished();
            }
        }

        public void StopWaitingForMaintenanceToFinish()
        {
            _waitingForMaintenanceCts.Cancel();
        }

        public void WaitForMaintenanceOfAllRepositoriesFinished()
        {
            WaitForMaintenanceOfAllRepositoriesFinished(TimeSpan.FromMilliseconds(Timeout.Infinite));
        }

        /// <summary>
        /// The timeout applies to each of the three waits separately, and a timeout returns without
        /// an error, so the caller cannot tell it from completion.
        /// </summary>
        public void WaitForMaintenanceOfAllRepositoriesFinished(TimeSpan syncTimeout)
        {
            WaitForRepositoriesToInitialized(syncTimeout);
            WaitUntilTimeoutOrCanceled(_allRepositoriesMaintainedEvent, _waitingForMaintenanceCts.Token, syncTimeout);
        }

        public void SetMaintenanceRepositoryFinished(Guid repositoryId)
        {
            GetOrAddRepositoryMaintenanceFinishedEvent(repositoryId).Set();

            // Snapshot of the per-repository events checked with a zero timeout. For example, with
            // A and B started, finishing A leaves B unset so the shared event stays reset, and
            // finishing B then sets it.
            if (_maintainingRepositoriesFinishedEvents.Values.ToArray().WaitAll(0))
            {
                _allRepositoriesMaintainedEvent.Set();
            }

            // Raised after the events are set, so handlers already see this repository, and
            // possibly all of them, as maintained.
            OnRepositoryMaintained(new RepositoryMaintainedEventArgs { RepositoryId = repositoryId });
        }

        public void SetMaintenanceRepositoryStarted(Guid repositoryId)
        {
            GetOrAddRepositoryMaintenanceFinishedEvent(repositoryId).Reset();
            // Resetting the shared event here blocks waiters for all repositories until this one
            // and every other tracked one finish.
            _allRepositoriesMaintainedEvent.Reset();
        }

        public void SetAllO3ERepositoriesInitialized()
        {
            _o3eRepositoriesInitializedEvent.Set();
        }

        public void SetAllDvmRepositoriesInitialized()
        {
            _dvmRepositoriesInitializedEvent.Set();
        }

        /// <summary>
        /// With repositories expected, the shared event is reset so waiters block until their
        /// maintenance finishes. With none, the Dvm gate opens, because no initialization report
        /// will come.
        /// </summary>
        public void SetExpectingDvmRepositories(bool repositoriesPresent)
        {
            if (repositoriesPresent)
            {
                _allRepositoriesMaintainedEvent.Reset();
            }
            else
            {
                _dvmRepositoriesInitializedEvent.Set();
            }
        }

        public void SetExpectingO3ERepositories(bool repositoriesPresent)
        {
            if (repositoriesPresent)
            {
                _allRepositoriesMaintainedEvent.Reset();
            }
            else
            {
                _o3eRepositoriesInitializedEvent.Set();
            }
        }

        /// <summary>
        /// A running maintenance job for the repository reports its own state. Without one, the
        /// state comes from the repository status. An unknown id throws KeyNotFoundException from
        /// the provider's indexer.
        /// </summary>
        public RepositoryMaintenanceState GetRepositoryMaintenanceState(Guid repoId)
        {
            IRepository repository = _repositoriesProvider.AllRepositories[repoId];
            IMaintainRepositoryJob runningJob = _backgroundJobsProvider.GetActiveJobs<IMaintainRepositoryJob>().FirstOrDefault(j => j.RepositoryId == repository.Id);

            if (runningJob is object)
            {
                return runningJob.RepositoryMaintenanceState;
            }

            return repository.Status == RepositoryStatus.NotInitialized ? RepositoryMaintenanceState.NotConfigured : RepositoryMaintenanceState.NoMaintenance;
        }

        public void DeleteRepositoryMaintenanceEvent(Guid repositoryId)
        {
            // Uses the indexer directly, so an unknown id throws KeyNotFoundException here instead
            // of the InvalidOperationException from GetRepository.
            if (_maintainingRepositoriesFinishedEvents.TryRemove(_repositoriesProvider.AllRepositories[repositoryId], out ManualResetEvent manualResetEvent))
            {
                manualResetEvent.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private ManualResetEvent GetOrAddRepositoryMaintenanceFinishedEvent(Guid repositoryId) => _maintainingRepositoriesFinishedEvents.GetOrAdd(GetRepository(repositoryId), id => new ManualResetEvent(false));

        /// <summary>
        /// Turns a missing id into InvalidOperationException carrying the id, keeping the original
        /// exception as the inner one.
        /// </summary>
        private IRepository GetRepository(Guid repositoryId)
        {
            try
            {
                return _repositoriesProvider.AllRepositories[repositoryId];
            }
            catch (KeyNotFoundException ex)
            {
                string exMessage = string.Format(CultureInfo.InvariantCulture, "Repository with id: '{0}' has not been found", repositoryId);
                throw new InvalidOperationException(exMessage, ex);
            }
        }

        private void WaitForRepositoriesToInitialized()
        {
            WaitForRepositoriesToInitialized(TimeSpan.FromMilliseconds(Timeout.Infinite));
        }

        /// <summary>
        /// Both gates are waited on in turn with the same timeout, and either may be cut short by
        /// cancellation.
        /// </summary>
        private void WaitForRepositoriesToInitialized(TimeSpan syncTimeout)
        {
            WaitUntilTimeoutOrCanceled(_o3eRepositoriesInitializedEvent, _waitingForMaintenanceCts.Token, syncTimeout);
            WaitUntilTimeoutOrCanceled(_dvmRepositoriesInitializedEvent, _waitingForMaintenanceCts.Token, syncTimeout);
        }

        private void OnRepositoryMaintained(RepositoryMaintainedEventArgs e)
        {
            RepositoryMaintained?.Invoke(this, e);
        }

        /// <summary>
        /// Only the explicit Dispose path releases the handles; the finalizer passes false, so
        /// nothing is touched there.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                _waitingForMaintenanceCts?.Dispose();

                if (_maintainingRepositoriesFinishedEvents != null)
                {
                    // Disposes every per-repository event, then drops the dictionary.
                    _maintainingRepositoriesFinishedEvents.ForEach(x => x.Value.Dispose());
                    _maintainingRepositoriesFinishedEvents = null;
                }

                if (_allRepositoriesMaintainedEvent != null)
                {
                    _allRepositoriesMaintainedEvent.Dispose();
                    _allRepositoriesMaintainedEvent = null;
                }

                _dvmRepositoriesInitializedEvent?.Dispose();

                _o3eRepositoriesInitializedEvent?.Dispose();
            }
        }

        /// <summary>
        /// Waits on the handle or the token's wait handle, whichever signals first.
        /// Timeout.Infinite, passed as a TimeSpan of -1 ms, means no limit. Only cancellation
        /// raises an exception; a timeout or a set handle returns normally.
        /// </summary>
        private static void WaitUntilTimeoutOrCanceled(ManualResetEvent handle, CancellationToken cancellationToken, TimeSpan syncTimeout)
        {
            WaitHandle.WaitAny(new WaitHandle[] { handle, cancellationToken.WaitHandle }, syncTimeout);

            cancellationToken.ThrowIfCancellationRequested();
        }
    }
}
