/*
 * Rolls up the recovery points of one protected machine as a parent background job.
 * InitializeJobInternal resolves the agent from the request into _agent and sets the summary and
 * cancelability; every later step reads that field, so it must run before the job action. The
 * action runs an optional PowerShell prescript, builds an agent rollup child job and sometimes a
 * relocation child job, runs them one after another, then runs a postscript. On failure a retry is
 * offered only through the relocation child, and the retry waits until its target repository comes
 * online or is deleted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive.Linq;
using Replay.Common.Contracts.PowerShellExecution;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Relocating;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;
using JobStatus = Replay.Reporting.Contracts.JobStatus;

namespace Replay.Core.Implementation.Rollup
{
    /// <summary>
    /// The static info marks the job cancelable with progress counted in bytes, but
    /// InitializeJobInternal turns cancelation off for agents stored in O3E or O3E phantom
    /// repositories.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "I haven't anything to dispose")]
    [BackgroundJobStaticInfo(BackgroundJobType.Rollup, IsCancelable = true, JobProgressUnitName = "bytes")]
    public sealed class RollupJob : ParentBackgroundJob, IRollupJob, IVolumeImagesUser
    {
        /// <summary>
        /// Set once in InitializeJobInternal; null when the request holds no agent ids, in which
        /// case the run only executes the prescript.
        /// </summary>
        private IAgent _agent;

        public RollupJob(RollupJobRequest request)
            : base(request)
        {
        }

        /// <summary>
        /// Hides the base property and casts it, so a base request of another type throws
        /// InvalidCastException on access.
        /// </summary>
        public new RollupJobRequest Request 
        {
            get
            {
                return (RollupJobRequest)base.Request;
            }
        }

        [ExternalDependency]
        public IAgentsProvider AgentsProvider {get; set;}
        [ExternalDependency]
        public IRollupService RollupService {get; set;}
        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder {get; set;}
        [ExternalDependency]
        public IRecoveryPointsProvider RecoveryPointsProvider {get; set;}
        [ExternalDependency]
        public IRemoteCoresProvider RemoteCoresProvider {get; set;}
        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider {get; set;}
        
        /// <summary>
        /// Recomputed on each read from every recovery point of every agent in the request; ids are
        /// appended in query order and duplicates are not removed.
        /// </summary>
        public IEnumerable<string> UsedVolumeImagesIds
        {
            get
            {
                var result = new List<string>();
                
                Request.AgentIds.ForEach(agentId => result.AddRange(RecoveryPointsProvider
                    .QueryRecoveryPoints(agentId, false, false)
                    .Values.SelectMany(rp => rp.VolumeImages.Select(vi => vi.Id))));
                                
                return result;
            }
        }

        protected override Action JobActionInternal
        {
            get
            {
                // The finally block keeps the phantom repository's started and finished
                // notifications paired even when the rollup throws or is canceled.
                return () =>
                    {
                        NotifyO3ERepositoryJobStarted();
                        try
                        {
                            DoRollupInternal();
                        }
                        finally
                        {
                            NotifyO3ERepositoryJobFinished();
                        }
                    };
            }
        }

        /// <summary>
        /// A retry is only possible for a job that failed with a recorded exception and has a
        /// relocation child; that child alone decides whether the exception is retryable.
        /// </summary>
        public override bool ShouldStartNextTry()
        {
            var exception = FailureReasonException;
            if (exception == null || Status != JobStatus.Failed)
            {
                return false;
            }

            var relocationJob = ChildJobs
                .FirstOrDefault(x => x is IRelocateOutdatedRecoveryPointsJob) 
                as IRelocateOutdatedRecoveryPointsJob;

            if (relocationJob != null)
            {
                return relocationJob.CanBeRestarted(exception);
            }

            // An agent rollup failure without relocation (for example a non-vSphere agent) ends
            // here and is never restarted.
            Logger.Trace("Rollup job does not contain Relocation child job so it's not restarted");
            return false;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This should no throw")]
        public override IObservable<JobRetrySignal> NextTryEvent(BackgroundJobInfo jobInfo)
        {
            // The returned observable yields exactly one signal: retry now, or give up with a
            // critical failure.
            IObservable<JobRetrySignal> nextTryEvent;
            try
            {
                // First throws when the job info has no relocation child; the catch below turns
                // that into a critical failure.
                var relocationJobInfo = jobInfo.ChildJobsInfo.First(x => x.JobType == BackgroundJobType.RelocateOutdatedRecoveryPoints);
                var request = relocationJobInfo.Request as RelocateOutdatedRecoveryPointsJobRequest;
                Debug.Assert(request != null, "Request of a wrong type");

                // A target repository that no longer exists can never come online, so the retry is
                // abandoned at once.
                if (!RepositoriesProvider.O3ERepositories.ContainsKey(request.TargetRepositoryId))
                {
                    nextTryEvent = Observable.Return(JobRetrySignal.CriticalFailure);
                }
                else
                {
                    var repo = RepositoriesProvider.O3ERepositories[request.TargetRepositoryId];
                    Logger.Debug("Waiting when repository '{0}' goes on-line before re-starting job {1} after failure",
                        repo.Name, JobLoggingName);

                    // Only a transition to OnLine counts; Take(1) completes the stream and drops
                    // the event handler after the first match.
                    IObservable<JobRetrySignal> repositoryGoesOnlineEvent = Observable
                        .FromEvent<EventHandler<RepositoryStatusChangedEventArgs>, RepositoryStatusChangedEventArgs>(
                            h => (sender, e) => h(e),
                            h => repo.RepositoryStatusChanged += h,
                            h => repo.RepositoryStatusChanged -= h)
                        .Where(args => args.NewStatus == RepositoryStatus.OnLine)
                        .Take(1)
                        .Select(_ => JobRetrySignal.Now);

                    // There is a race condition: it is possible that the repository gets deleted before
                    // we actually are able to subscribe for the above event.
                    // As an additional precaution, wait for the repository deletion event and unblock
                    // the rollup if it happens.
                    IObservable<JobRetrySignal> repositoryGetsDeletedEvent = Observable
                        .FromEvent<EventHandler<RepositoryEventArgs>, RepositoryEventArgs>(
                            h => (sender, x) => h(x),
                            h => RepositoriesProvider.RepositoryDeleted += h,
                            h => RepositoriesProvider.RepositoryDeleted -= h)
                        .Where(x => x.RepositoryIds.Contains(repo.Id))
                        .Take(1)
                        .Select(_ => JobRetrySignal.CriticalFailure);

                    // Amb follows whichever source emits first and unsubscribes from the other, so
                    // online yields Now and deletion yields CriticalFailure.
                    nextTryEvent = Observable.Amb(repositoryGoesOnlineEvent, repositoryGetsDeletedEvent);
                }
            }
            catch (Exception e)
            {
                // Any setup error, including a null request reaching request.TargetRepositoryId,
                // is logged and reported as a critical failure instead of propagating.
                Logger.WarnException(e, "Caught while trying to setup relocation job restart. Restart canceled!");
                nextTryEvent = Observable.Return(JobRetrySignal.CriticalFailure);
            }

            return nextTryEvent;
        }

        protected override void InitializeJobInternal()
        {
            // SingleOrDefault gives null for an empty id list and throws if the request names more
            // than one agent.
            _agent = Request.AgentIds
                .Select(id => AgentsProvider.AllKnownAgents[id])
                .SingleOrDefault();

            // Without an agent the summary is still formatted, using an empty display name.
            var agentDisplayName = _agent != null ? _agent.DisplayName : string.Empty;

            Summary = SafeFormatter.Format(RollupLocalization.Culture,
                                    RollupLocalization.RollingUpProtectedMachine,
                                    agentDisplayName);

            // Only O3E and O3E phantom repositories make the job non-cancelable; other repository
            // types keep the static setting.
            if (_agent != null &&
                (_agent.Repository.RepositoryType == RepositoryType.O3E ||
                 _agent.Repository.RepositoryType == RepositoryType.O3EPhantom))
            {
                IsCancelable = false;
            }
        }

        private void ExecutePowerShellPrescript()
        {
            ExecutePowerShellScript(ScriptName.OnO3ERollupStart);
        }

        private void ExecutePowerShellPostscript()
        {
            ExecutePowerShellScript(ScriptName.OnO3ERollupEnd);
        }
        
        /// <summary>
        /// Scripts run only for nightly jobs and receive the job type name, the request and a
        /// one-element list holding the agent id.
        /// </summary>
        private void ExecutePowerShellScript(ScriptName scriptName)
        {
            if(Request.IsNightlyJob)
            {
                var parametersDictionary = new Dictionary<string, object>
                                               {
                                                   {"JobClassName", JobType.ToString()},
                                                   {"RollupJobRequest", Request},
                                                   {"Agents", new List<Guid> {_agent.Id}}
                                               };

                PowerShellExecutionService.RunPowerShellScriptFromFile(scriptName,
                                                                   parametersDictionary,
                                                                   CancellationToken);
            }
        }

        private void DoRollupInternal()
        {
            Phase = RollupPhase.Preparing;
            ExecutePowerShellPrescript();
            // With no agent there are no child jobs and no postscript; the job ends after the
            // prescript.
            if(_agent == null)
            {
                return;
            }

            CreateChildJobs(_agent);

            try
            {
                // Children run strictly in insertion order, agent rollup first and then
                // relocation, and Wait blocks until each one ends before the next starts.
                foreach (var job in ChildJobs)
                {
                    if (job is IRelocateOutdatedRecoveryPointsJob)
                    {
                        Phase = RollupPhase.Relocating;
                    }
                    else
                    {
                        Phase = RollupPhase.Performing;
                    }

                    // Every child is assumed to implement IProlongedAction; the cast is what makes
                    // the loop sequential.
                    job.StartJob();
                    ((IProlongedAction) job).Wait();
                }
            }
            catch (AggregateException e)
            {
                // Flatten unwraps nested aggregates; any non-cancellation exception wins, so inner
                // {OperationCanceledException, IOException} rethrows the IOException and the
                // rollup counts as failed.
                var exceptions = e.Flatten().InnerExceptions;
                var isNotCancellationException = exceptions.Except(exceptions.OfType<OperationCanceledException>())
                    .FirstOrDefault();

                if (isNotCancellationException != null)
                {
                    Logger.DebugException(isNotCancellationException, "At least one agent rollup job failed; the entire rollup will be regarded as failed");
                    throw isNotCancellationException;
                }
                // Rethrowing the original aggregate keeps the outcome as canceled when every inner
                // exception was a cancellation.
                Logger.Debug("All child jobs were canceled, none failed; the entire rollup will be regarded as canceled");
                throw;
            }
            catch (OperationCanceledException)
            {
                Logger.Debug("Almost impossible: not a child job was canceled but the loop itself");
                throw;
            }
            catch (Exception e)
            {
                Logger.ErrorException(e, "Should never happen: this exception type is not expected here");
                throw;
            }
            
            // The postscript is reached only when all children finished without throwing.
            Phase = RollupPhase.PostProcessing;
            ExecutePowerShellPostscript();
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "C'mon... There's not so much referenced classes as you think!")]
        private void CreateChildJobs(IAgent agent)
        {
            // The service-wide policy replaces the agent's own when the agent is set to use the
            // default.
            var retentionPolicy = agent.Configuration.RetentionPolicy.Get().UseDefaultPolicy
                                      ? RollupService.ReadConfiguration().Policy
                                      : agent.Configuration.RetentionPolicy.Get().Policy;

            var agentRollupJobRequest = new AgentRollupJobRequest
            {
                AgentIds = new AgentIdsCollection(new List<Guid>{agent.Id}),
                ParentBackgroundJob = this, 
                Agent = agent,
                RetentionPolicy = retentionPolicy,
                AgentRollupUpperBoundTime = Request.AgentRollupUpperBoundTime,
            };

            // The builder's result is cast to IAgentRollupJob; a different type would throw
            // InvalidCastException here.
            var mainRollupJob = (IAgentRollupJob)BackgroundJobInstanceBuilder.CreateJob(agentRollupJobRequest);

            // The job is attached as a child before its work is calculated, so the sum below
            // includes it.
            AddChildJob(mainRollupJob);
            mainRollupJob.CalculateTotalWork();

            // Relocation is added only when its scope is enabled, a target repository is set and
            // the agent is stored in a vSphere repository.
            if (retentionPolicy.RelocateOutdated.RelocationScope.Enabled &&
                retentionPolicy.RelocateOutdated.TargetRepositoryId != Guid.Empty &&
                agent.Repository.RepositoryType == RepositoryType.VSphere)
            {
                // Request.AgentIds.Single() names the same agent that InitializeJobInternal
                // resolved, because that step already allowed at most one id.
                var existingVolumeImages = RecoveryPointsProvider
                    .FindVolumeImages(x => x.AgentId == Request.AgentIds.Single())
                    .ToList();

                // An agent without volume images gets no relocation child, so only the agent
                // rollup runs.
                if (existingVolumeImages.Any())
                {
                    // The oldest image timestamp is the lower bound; the upper bound comes from
                    // the relocation scope applied to the newest timestamp.
                    var lowerRelocationBound = existingVolumeImages.Min(x => x.UtcCreatedTimestamp);

                    var upperRelocationBound = retentionPolicy.RelocateOutdated.RelocationScope.GetStartTime(
                        existingVolumeImages.Max(x => x.UtcCreatedTimestamp));

                    var relocationRequest = new RelocateOutdatedRecoveryPointsJobRequest
                    {
                        AgentIds = new AgentIdsCollection(new List<Guid> {agent.Id}),
                        ParentBackgroundJob = this,
                        TargetRepositoryId = retentionPolicy.RelocateOutdated.TargetRepositoryId,
                        UpperRelocationBound = upperRelocationBound,
                        LowerRelocationBound = lowerRelocationBound,
                        Agent = agent,
                        IsNightlyJob = Request.IsNightlyJob,
                    };

                    var relocationJob = (IRelocateOutdatedRecoveryPointsJob)BackgroundJobInstanceBuilder.CreateJob(relocationRequest);

                    AddChildJob(relocationJob);
                }
            }

            // Progress total is the sum of the children's totals, read once here after all
            // children are added.
            TotalWork = ChildJobs.Select(x => x.TotalWork).Sum();
        }

        private void NotifyO3ERepositoryJobFinished()
        {
            if (_agent != null && _agent.Repository.RepositoryType == RepositoryType.O3EPhantom)
            {
                // Cast to the phantom-specific interface; the type check above guarantees the
                // repository is a phantom O3E one.
                var phantomRepo = (Contracts.O3E.Phantom.IO3ERepository) _agent.Repository;
                phantomRepo.NotifySnapshotDeletionFinished();
            }
        }

        private void NotifyO3ERepositoryJobStarted()
        {
            // Only phantom O3E repositories are notified; every other repository type, and a
            // missing agent, skip this.
            if (_agent != null && _agent.Repository.RepositoryType == RepositoryType.O3EPhantom)
            {
                var phantomRepo = (Contracts.O3E.Phantom.IO3ERepository) _agent.Repository;
                phantomRepo.NotifySnapshotDeletionStarted();
            }
        }
    }
}
