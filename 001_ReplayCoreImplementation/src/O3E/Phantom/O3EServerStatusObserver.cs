/*
 * Polls one O3E server on a repeating timer and tries to keep its hosted repositories usable by
 * reacting to the server's reported state. Each tick goes through OnTimedEvent, which runs at most
 * one pass at a time and skips the pass while related background jobs are active. ImWatchingYou
 * then checks the session, branches on the server state, and starts reanimate or maintenance jobs
 * synchronously through the background job service. Across ticks it keeps the last server state, a
 * list of repositories found corrupted and a retry counter that stretches the timer interval while
 * repositories stay in Error. Repository status-change events shorten the interval again and clear
 * the corrupted mark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.R3;
using Replay.Core.Contracts.Events.EventDefinitions.R3.R3Service;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.ServerManagement;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Exceptions;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using Replay.Core.Implementation.Repositories.Jobs;
using Replay.Core.Implementation.Repositories.Jobs.O3E.Phantom;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Timer = System.Timers.Timer;

namespace Replay.Core.Implementation.O3E.Phantom
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Soon")]
    public sealed class O3EServerStatusObserver : IDisposable
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private static readonly double _sqrt5 = Math.Sqrt(5);
        private static readonly double _a = (1 + _sqrt5) / 2;
        private static readonly double _b = (1 - _sqrt5) / 2;

        private readonly TimeSpan _startingInterval;
        private readonly IBackgroundJobService _backgroundJobService;
        private readonly IEventGenerator _eventGenerator;
        private readonly IO3EServer _server;
        private Timer _timer;
        /// <summary>
        /// Counts consecutive passes that ended with a non-corrupted repository in Error; it sets
        /// the Fibonacci factor for the timer interval and goes back to 0 when a repository reports
        /// ReadyForUse.
        /// </summary>
        private int _retryCounter;
        /// <summary>
        /// 0 means idle and 1 means a pass is running; it is an int so that
        /// Interlocked.CompareExchange can switch it atomically.
        /// </summary>
        private int _observationIsInProgress = 0;
        /// <summary>
        /// Ids of repositories whose availability check threw RepositoryException; they are skipped
        /// during Operational passes and left out of the Error checks until they report
        /// ReadyForUse.
        /// </summary>
        private readonly IList<Guid> _corruptedRepositories = new List<Guid>();
        /// <summary>
        /// Starts as Operational, so if the very first session check fails, the native connections
        /// are dropped instead of only being logged.
        /// </summary>
        private ServerState _lastState = ServerState.Operational;

        public O3EServerStatusObserver(
            IO3EServer server,
            IBackgroundJobService backgroundJobService,
            IEventGenerator eventGenerator,
            IRepositoriesProvider repositoriesProvider,
            TimeSpan startingInterval
            )
        {
            _server = server;
            _backgroundJobService = backgroundJobService;

            _startingInterval = startingInterval;
            _eventGenerator = eventGenerator;
            // Hooks status changes only for repositories that are added after construction and
            // belong to this server, found by matching ServerId; ids missing from
            // O3EPhantomRepositories are ignored.
            repositoriesProvider.RepositoryAdded += (sender, args) =>
                {
                    foreach (Guid repositoryId in args.RepositoryIds)
                    {
                        if (repositoriesProvider.O3EPhantomRepositories.ContainsKey(repositoryId))
                        {
                            IO3ERepository repository = repositoriesProvider.O3EPhantomRepositories[repositoryId];
                            if (repository.Configuration.ServerId == _server.Configuration.ServerId)
                            {
                                repository.RepositoryStatusChanged += RepositoryStatusChanged;
                            }
                        }
                    }
                };

            // Called last so that every field is set before the first tick, which fires one
            // starting interval after construction.
            InitializeTimer();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Should not throw.")]
        private void OnTimedEvent(Object sender, ElapsedEventArgs e)
        {
            // System.Timers.Timer raises Elapsed on thread-pool threads, so ticks can overlap.
            // This flag lets only one observation run at a time; the finally block below resets
            // it to 0 on every exit path, or observation would stop for good.
            if (Interlocked.CompareExchange(ref _observationIsInProgress, 1, 0) == 0)
            {
                try
                {
                    // A maintain, reanimate or create job on any hosted repository, or any server
                    // job for this server, means another job is already working on these
                    // repositories, so this tick does nothing.
                    if (ReanimateIncompatibleJobsRunning(_server.HostedRepositories.Select(x => x.Id), _server.Configuration.ServerId))
                    {
                        return;
                    }

                    if (_server.ServerObservationActive == false)
                    {
                        return;
                    }

                    try
                    {
                        // Exceptions are logged and swallowed so that a failing pass cannot stop
                        // the timer loop.
                        ImWatchingYou();
                    }
                    catch (Exception exception)
                    {
                        _logger.TraceException(exception, "Watcher method failed.");
                    }
                }
                finally
                {
                    Interlocked.Exchange(ref _observationIsInProgress, 0);
                }
            }
            else
            {
                _logger.Warn("Previous repository observation iteration is still running");
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Should not throw.")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "This is a price to pay for the variety of exports")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "that's ok")]
        private void ImWatchingYou()
        {
            // When the session cannot be validated, the native connections are dropped only on the
            // change from Operational or Maintenance to unavailable; later failures are only
            // logged. This return comes before the try, so _lastState is left unchanged.
            if (!_server.ValidateAndFixSessionIfNeeded())
            {
                if (_lastState.IsOperationalOrMaintenance())
                {
                    DropAllNativeStuff();
                }
                else
                {
                    _logger.Debug("Server: {0} is still unavailable.", _server.Configuration.HostName);
                }

                return;
            }

            ServerState serverState = _server.ServerState;

            try
            {
                // Captured before the finally below overwrites _lastState; it is passed on as the
                // full-read-check flag so that the first Operational pass after Maintenance asks
                // for full checks.
                var wasMaintenanceLastTime = _lastState == ServerState.Maintenance;

                switch (serverState)
                {
                    case ServerState.None:
                        _logger.Error("Server state 'None' came from server. This indicates bug in server status.");
                        break;
                    case ServerState.Maintenance:
                        // The maintenance event is raised only if at least one repository is not
                        // Initializing, and only those repositories are moved to
                        // server-maintenance status.
                        if (_server.HostedRepositories.Any(x => x.Status != RepositoryStatus.Initializing))
                        {
                            var eventDetails = new R3ServiceEventDetailsInfo(_server.Configuration.ServerId, _server.Configuration.HostName);
                            _eventGenerator.GenerateEvent(typeof (R3ServiceMaintenanceEvent), eventDetails);
                        }

                        _server.HostedRepositories.Where(x => x.Status != RepositoryStatus.Initializing).ForEach(x => x.SetStatusServerMaintenance());
                        break;
                    case ServerState.Operational:
                        foreach (IO3ERepositoryInternal repository in _server.HostedRepositories.Cast<IO3ERepositoryInternal>())
                        {
                            // Corrupted repositories are not reanimated again;
                            // RepositoryStatusChanged removes the id once that repository reports
                            // ReadyForUse.
                            if (_corruptedRepositories.Any(x => x == repository.Id))
                            {
                                _logger.Trace("Skipped reanimation of corrupted o3e repository with id '{0}' on server '{1}'", repository.Id, _server.Configuration.ServerId);
                                continue;
                            }

                            switch (repository.Status)
                            {
                                case RepositoryStatus.New:
                                case RepositoryStatus.Offline:
                                case RepositoryStatus.Locked:
                                    break;
                                case RepositoryStatus.Maintenance:
                                    StartMaintainRepositoryJob(repository, wasMaintenanceLastTime);
                                    break;
                                case RepositoryStatus.ReadyForUse:
                                    // A ready repository that has not been maintained gets a
                                    // maintenance job first, and the connection checks wait for a
                                    // later pass.
                                    if (!repository.Maintained)
                                    {
                                        StartMaintainRepositoryJob(repository, wasMaintenanceLastTime);
                                        break;
                                    }

                                    try
                                    {
                                        repository.VerifyConnectionAlive();
                                    }
                                    catch (RepositoryException)
                                    {
                                        _logger.Error("Failed to connect to repository with error that indicates corrupted data connection. Will retry this operation on clean connection.");
                                        _server.CloseSession();
                                        return;
                                    }
                                    catch (Exception e)
                                    {
                                        string message = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.ConnectionTorepositoryFailed, repository.Name);
                                        _logger.ErrorException(e, message);
                                        // On this path Maintained is true, so the second argument
                                        // is false and the wasMaintenanceLastTime flag alone
                                        // decides whether maintenance follows.
                                        TryRestoreRepository(repository, repository.Maintained==false, wasMaintenanceLastTime);
                                        break;
                                    }

                                    try
                                    {
                                        repository.VerifyAvailability();
                                    }
                                    catch (RepositoryException re)
                                    {
                                        // The All test keeps the id from being added twice,
                                        // because several passes can fail on the same repository.
                                        if (_corruptedRepositories.All(x => x != repository.Id))
                                        {
                                            _corruptedRepositories.Add(repository.Id);
                                        }

                                        string message = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.O3ERepositoryCorrupted);
                                        _logger.ErrorException(re, message);
                                    }
                                    catch (Exception e)
                                    {
                                        string message = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.ConnectionTorepositoryFailed, repository.Name);
                                        _logger.ErrorException(e, message);
                                    }
                                    finally
                                    {
                                        _logger.Trace("Repository {0} status checked", repository.Name);
                                    }
                                    break;
                                case RepositoryStatus.Initializing:
                                case RepositoryStatus.Error:
                                case RepositoryStatus.Paused:
                                    // Initializing, Error and Paused repositories are all handed
                                    // to reanimation, and a maintenance job is requested when the
                                    // repository was never maintained.
                                    TryRestoreRepository(repository, repository.Maintained == false, wasMaintenanceLastTime);
                                    break;
                            }
                        }
                        break;
                    case ServerState.Unavailable:
                    case ServerState.Unreachable:
                        _logger.Trace("Reconnecting to o3e server with id '{0}' by hostname '{1}' was unsuccessful. Server is probably down.",
                            _server.Configuration.ServerId, _server.Configuration.MachineHostName);
                        break;
                }

                // Corrupted repositories are left out so that they count for neither the session
                // reset nor the back-off. If every hosted repository is corrupted, or none is
                // hosted, the list is empty and All returns true, so the next block drops the
                // connections.
                var repositories = _server.HostedRepositories.Where(x => _corruptedRepositories.All(y => y != x.Id)).ToList();
                if (repositories.All(x => x.Status == RepositoryStatus.Error))
                {
                    _logger.Debug("All repositories for server '{0}' are in error state. Will try to re initialize session.",
                        _server.Configuration.HostName);

                    DropAllNativeStuff();
                }

                if (repositories.Any(x => x.Status == RepositoryStatus.Error))
                {
                    _retryCounter++;
                    // Interval = Fibonacci(retryCounter) × starting interval. For example, a
                    // factor of 3 with a 45 s start gives 135 s between ticks. The interval
                    // returns to the start value only in RepositoryStatusChanged.
                    _timer.Interval = FibonacciNumber(_retryCounter) * _startingInterval.TotalMilliseconds;
                    _logger.Debug("Server '{0}' has repositories with status 'Error', next try to reanimate it will start in {1} seconds",
                        _server.Configuration.ServerId, _timer.Interval / 1000);
                }
            }
            finally
            {
                // Runs on every exit from the try, including the early return after a broken
                // connection, so the next pass compares against the state read in this pass.
                _lastState = serverState;
            }
        }

        private bool ReanimateIncompatibleJobsRunning(IEnumerable<Guid> repositoryIds, Guid serverId)
        {
            // Returns true when any active job either targets one of the given repository ids
            // (maintain, reanimate or create jobs) or is a server job for serverId. The repository
            // ids are enumerated again for each such job.
            return _backgroundJobService.BackgroundJobsProvider.ActiveJobs.Any(job =>
               {
                   if (job is IMaintainRepositoryJob || job is IO3EPhantomRepositoryReanimateJob || job is IO3EPhantomCreateRepositoryJob)
                   {
                       return repositoryIds.Any(repositoryId => ((IRepositoryJob)job).RepositoryId == repositoryId);
                   }

                   var jobWithServerId = job as IO3EServerJob;
                   if (jobWithServerId != null)
                   {
                       return jobWithServerId.O3EServerId == serverId;
                   }

                   return false;
               });
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Should not throw.")]
        private void TryRestoreRepository(IO3ERepositoryInternal repository, bool needStartMaintainJob, bool runReadCheck)
        {
            try
            {
                ReanimateRepository(repository, needStartMaintainJob, runReadCheck);
            }
            catch (Exception exception)
            {
                _logger.TraceException(exception, "Unable to restore connection to O3E repository {0}", repository.Name);
            }
        }

        private void ReanimateRepository(IO3ERepositoryInternal repository, bool needStartMaintainJob, bool runReadCheck)
        {
            // The reanimate job is told that maintenance will follow when either flag is set.
            var request = new O3EPhantomRepositoryReanimateJobRequest { RepositoryId = repository.Id, WillRunMaintenance = needStartMaintainJob | runReadCheck };
            var reanimateJob = (IO3EPhantomRepositoryReanimateJob)_backgroundJobService.PushJobToStart(request);
            // Blocks the timer thread until the job ends; meanwhile the in-progress flag stays
            // set, so overlapping ticks only log a warning.
            reanimateJob.Wait();

            if (reanimateJob.SnapshotsInMemoryValid)
            {
                return;
            }

            // After the early return the in-memory snapshots are known to be invalid, so this
            // branch runs and starts maintenance with a full read check when runReadCheck is set.
            if (needStartMaintainJob || runReadCheck || !reanimateJob.SnapshotsInMemoryValid)
            {
                StartMaintainRepositoryJob(repository, runReadCheck);
            }

            _logger.Debug(O3ELocalization.ConnectionToO3ERepositoryRestored, _server.Configuration.HostName, repository.Configuration.DisplayName);
        }

        /// <summary>
        /// One flag controls both the full check and the recovery-point cache refresh, and the call
        /// blocks until the job finishes.
        /// </summary>
        private void StartMaintainRepositoryJob(IO3ERepositoryInternal repository, bool runFullReadCheck)
        {
            var request = new MaintainRepositoryJobRequest
                {
                    RepositoryId = repository.Id, 
					PerformFullCheck = runFullReadCheck, 
                    IsNewlyCreatedRepository = false,
                    RefreshRecoveryPointsCache = runFullReadCheck
                };

            var maintainJob = _backgroundJobService.PushJobToStart(request);
            maintainJob.Wait();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "If you didn't notice, I'm disposing only things I've created.")]
        private void InitializeTimer()
        {
            // System.Timers.Timer repeats by default (AutoReset is true), so ticks keep coming
            // until Dispose stops the timer.
            _timer = new Timer
                {
                    Interval = _startingInterval.TotalMilliseconds
                };
            _timer.Elapsed += OnTimedEvent;
            _timer.Start();
        }

        /// <summary>
        /// Binet's closed form ((a^n − b^n) / √5) with the golden-ratio constants above; the result
        /// is truncated to int, not rounded. It is only called after _retryCounter has been
        /// incremented, so n is at least 1.
        /// </summary>
        private static int FibonacciNumber(int indexInSequence)
        {
            return (int)((Math.Pow(_a, indexInSequence) - Math.Pow(_b, indexInSequence)) / _sqrt5);
        }

        public void Dispose()
        {
            // Nulling the field makes a second Dispose skip the timer part.
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Dispose();
                _timer = null;
            }
            // Unhooks the handler from the repositories hosted at this moment; the RepositoryAdded
            // lambda is not removed here.
            _server.HostedRepositories.ForEach(x => x.RepositoryStatusChanged -= RepositoryStatusChanged);
        }

        private void RepositoryStatusChanged(object sender, RepositoryStatusChangedEventArgs eventArgs)
        {
            // Any repository reaching ReadyForUse restores the starting interval and clears the
            // retry counter, even if the other repositories are still in Error.
            if (eventArgs.NewStatus == RepositoryStatus.ReadyForUse)
            {
                _timer.Interval = _startingInterval.TotalMilliseconds;
                _retryCounter = 0;

                if (_corruptedRepositories.All(x => x != eventArgs.RepositoryId))
                {
                    return;
                }

                _corruptedRepositories.Remove(eventArgs.RepositoryId);
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Should not throw.")]
        private void DropAllNativeStuff()
        {
            // Native connections of every hosted repository are dropped before the session closes,
            // so that the next pass starts from a new session.
            _server.HostedRepositories.Cast<IO3ERepositoryInternal>().ForEach(x => x.UnsafeDropAllNativeConnectionsIfAny());
            _server.CloseSession();
        }
    }
}
