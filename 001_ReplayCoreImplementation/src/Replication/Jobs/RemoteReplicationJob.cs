/*
 * Runs on the receiving core as a local mirror of a replication job that a remote master core (the
 * source core) drives, so the job finishes only when the source reports it has. Initialization
 * resolves the master core, the agent and its repository, then builds local child jobs from the
 * child job list the source sent. The source pushes progress through SyncRemoteReplicationJob,
 * which stamps the last update time, stores the remote status, and copies phase, rate and child
 * progress onto this job. DoJob polls every two seconds until the stored status is Succeed, and
 * ends the job on local cancellation, a remote cancel or failure, or too long without a sync. A
 * small factory at the end creates the rollup, deleter and metadata helpers that child jobs use.
 */
namespace Replay.Core.Implementation.Replication.Jobs
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Threading.Tasks;
    using Replay.Core.Contracts.Replication;
    using Replay.Core.Contracts.Repositories;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.RecoveryPoints.Checks;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.Replication.Jobs;
    using Replay.Core.Contracts.Rollup;
    using Replay.Common.Contracts.CollectionAlgorithms;
    using Replay.Core.Contracts.Utilities;
    using Replay.Core.Implementation.BackgroundJobs;
    using Replay.Core.Implementation.Repositories;
    using Replay.Core.Implementation.Rollup;
    using Replay.Reporting.Contracts;
    using Replay.Localization.Base.Contracts;

    /// <summary>
    /// Parent job whose real work happens on the source core; its state changes come from sync
    /// calls, from repository events and from its own polling loop.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Not a time for refactoring.")]
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It's correct.")]
    [BackgroundJobStaticInfo(BackgroundJobType.RemoteReplicationJob, IsCancelable = true, JobProgressUnitName = "none")]
    public class RemoteReplicationJob : ParentBackgroundJob, IRemoteReplicationJob
    {
        #region Data members

        /// <summary>
        /// Guards only _lastUpdateTime, which the sync call and the polling loop both touch.
        /// </summary>
        private readonly object _lock = new object();
        private IRemoteMasterCore _remoteMasterCore;
        private IRemoteReplicatedMasterAgent _remoteReplicatedMasterAgent;
        /// <summary>
        /// UTC time of the latest sync, or of the start of DoJob; the loop fails the job when this
        /// falls further behind than the request's sync timeout.
        /// </summary>
        private DateTime _lastUpdateTime;

        private IRepository _agentRepository;

        /// <summary>
        /// Last status reported by the source; it is None until the first sync and is read without
        /// the lock by DoJob and Cancel.
        /// </summary>
        private JobStatus _remoteJobStatus = JobStatus.None;

        #endregion

        #region Construction

        public RemoteReplicationJob(RemoteReplicationJobRequest request)
            : base(request)
        {
            // Rate is not computed locally because each sync copies it from the source job.
            AutoRateCalculation = false;
        }

        #endregion

        #region Properties
        public new RemoteReplicationJobRequest Request { get { return (RemoteReplicationJobRequest)base.Request; } }

        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        [ExternalDependency]
        public IRemoteReplicationChildJobsFactory RemoteReplicationChildJobsFactory { get; set; }

        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        [ExternalDependency]
        public IReplicationService ReplicationService { get; set; }

        [ExternalDependency]
        public IRecoveryPointsService RecoveryPointsService { get; set; }

        [ExternalDependency]
        public IRemoteCoresProvider RemoteCoresProvider { get; set; }

        [ExternalDependency]
        public IBackgroundJobService BackgroundJobService { get; set; }


        public Guid AgentId
        {
            get
            {
                // Throws unless the request holds exactly one agent id.
                return Request.AgentIds.Single();
            }
        }
        public Guid MasterCoreId
        {
            get
            {
                return Request.RemoteMasterCoreId;
            }
        }

        #endregion

        #region IBackgroundJob implementation

        public override double Rate
        {
            get
            {
                return base.Rate;

            }
            // Once the job is done, later syncs cannot overwrite the final rate.
            protected set
            {
                if (!IsDone)
                {
                    base.Rate = value;
                } //do not apply Rate update if done already
            }
        }

        public override IBackgroundJobReportingComponent ReportingComponent
        {
            get
            {
                // Each read builds a new reporting component.
                return ReportingComponentsFactory.CreateRemoteReplicationJobReportingComponent(this);
            }
        }

        public IEnumerable<IVolumeImage> VolumeImages
        {
            get
            {
                // Collects the completed volume images of every transfer child, so it stays empty
                // until a transfer child has finished some images.
                return ChildJobs.Where(childBackgroundJob => childBackgroundJob is IRemoteReplicationTransferJob)
                    .SelectMany(job => ((IRemoteReplicationTransferJob)job).CompletedVolumeImages);
            }
        }
        #endregion

        #region ParentBackgroundJob implementation

        protected override Action JobActionInternal
        {
            get
            {
                return this.DoJob;
            }
        }

        public override void Cancel()
        {
            // Logs only when the cancel starts here: not when the source already reported
            // Cancelled, and not when the source failed while this job was already cancelling.
            // base.Cancel runs in every case.
            if ((_remoteJobStatus != JobStatus.Cancelled) && !(_remoteJobStatus == JobStatus.Failed && Status == JobStatus.Cancelling))
            {
                Logger.Debug("Remote replication job is canceled by user's request or due to Core shutdown. Job ID: {0}", Id);
            }

            base.Cancel();
        }
        #endregion

        #region Remote job synchronization
        /// <summary>
        /// Applies one progress report from the source and answers with this job's own info. The
        /// timestamp is refreshed first, so even a report that arrives after the job is done or
        /// while the source is cancelling still counts as a sign of life.
        /// </summary>
        public BackgroundJobInfo SyncRemoteReplicationJob(BackgroundJobInfo jobInfo)
        {
            lock (_lock)
            {
                _lastUpdateTime = DateTime.UtcNow;
            }

            // Stored before the early return so the polling loop still sees Cancelling, Cancelled
            // or Failed.
            _remoteJobStatus = jobInfo.Status;

            // After the job ends, or while the source is still cancelling, progress fields are
            // left as they are.
            if (IsDone || _remoteJobStatus == JobStatus.Cancelling)
            {
                return GetJobInfoForMasterCore();
            }

            foreach (var child in ChildJobs.OfType<IChildRemoteReplicationEchoedJob>())
            {
                // Child infos with no matching id are skipped, and so are local children that are
                // not echoed jobs.
                var childInfo = jobInfo.ChildJobsInfo.FirstOrDefault(x => x.Id == child.Id);
                if (childInfo != null)
                {
                    child.UpdateJobInfo(childInfo);
                }
            }

            Phase = jobInfo.Phase;
            FailureReason = jobInfo.FailureReason;
            // Turns the textual work unit from the source into a JobProgressUnit.
            WorkUnit = JobProgressUnit.Parse(jobInfo.WorkUnit);
            EstimatedTimeRemaining = jobInfo.EstimatedTimeRemaining;
            Rate = jobInfo.Rate;

            // This job is already Cancelling and the source has now reached Cancelled or Failed,
            // so the local cancel is completed here. For example, source status Failed with local
            // Cancelling logs the failure detail and calls Cancel.
            if ((_remoteJobStatus == JobStatus.Cancelled || _remoteJobStatus == JobStatus.Failed) && Status == JobStatus.Cancelling)
            {
                string reason = _remoteJobStatus == JobStatus.Cancelled
                    ? "was canceled"
                    : string.Format(CultureInfo.InvariantCulture, "failed due to exception '{0}'", jobInfo.FailureReason.Detail);

                Logger.Debug(
                    "Remote replication job '{0}' will be cancelled because replication job on source core {1}",
                    Summary,
                    reason);

                Cancel();
            }

            return GetJobInfoForMasterCore();
        }

        /// <summary>
        /// Calls the base cancel directly and skips the log line written by the Cancel override.
        /// </summary>
        public void CancelImmediately()
        {
            base.Cancel();
        }
        #endregion

        #region Implementation

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "TODO")]
        protected override void InitializeJobInternal()
        {
            // Find IRemoteMasterCore on the target core with validation if it does not have the specified agent

            _remoteMasterCore = RemoteCoresProvider.AllMasterCores[this.Request.RemoteMasterCoreId];

            // Repository of the single agent; DoJob watches its status and checks its free space
            // after success.
            _agentRepository = AgentsProvider.AllKnownAgents[AgentId].Repository;

            // Uses the same agent id that AgentId returns, and the returned replicated agent is
            // handed to every child request.
            _remoteReplicatedMasterAgent =
                _remoteMasterCore.FindReplicatedAgentByIdWithVerify(Request.AgentIds.SingleOrDefault());

            // The summary names the agent's display name and the source core's display name.
            Summary = SafeFormatter.Format(ReplicationLocalization.Culture,
                ReplicationLocalization.ReplicatingFrom,
                _remoteReplicatedMasterAgent.AgentInfoAndStatus.AgentInfo.DisplayName, _remoteMasterCore.DisplayName);

            // Create child jobs
            CreateChildJobs(Request.BackgroundJobInfo.ChildJobsInfo);

            // Runs when the job ends. The check configuration is read at that moment, not at
            // start.
            Ended += (_, __) =>
            {
                var checkTargetsAfterReplication = ReplicationService.ReadConfiguration().CheckTargetsAfterReplication;
                // SingleOrDefault throws if there is more than one transfer child; with none, no
                // check is requested.
                var readOnlyCollection = ChildJobs.OfType<IRemoteReplicationTransferJob>().SingleOrDefault();
                if (readOnlyCollection !=null)
                {
                    var volumeImages = readOnlyCollection.CompletedVolumeImages
                        .Select(x => x.Id)
                        .ToList();

                    // Only images this run completed are checked, and only when check targets are
                    // configured.
                    if (checkTargetsAfterReplication != RecoveryPointsCheckTargets.None)
                    {
                        var checkAgentRecoveryPointsJobRequest = new CheckAgentRecoveryPointsJobRequest
                        {
                            AgentIds = { Request.AgentIds.Single() },
                            Targets = checkTargetsAfterReplication,
                        };
                        checkAgentRecoveryPointsJobRequest.VolumeImagesIds.AddRange(volumeImages);

                        RecoveryPointsService.CheckAgentVolumeImages(checkAgentRecoveryPointsJobRequest);
                    }
                }
            };

        }

        /// <summary>
        /// Waits for the source to finish instead of doing the transfer itself; every exit except
        /// success leaves through an exception or a cancel.
        /// </summary>
        private void DoJob()
        {
            Logger.Debug("Remote replication job started for the remote master core '{0}' ({1}).",
                _remoteMasterCore.DisplayName, _remoteMasterCore.Id);

            // While the job runs, an unmount of the agent's repository cancels it; the Ended
            // handler removes the subscription.
            _agentRepository.RepositoryStatusChanged += RepositoryStatusChanged;
            Ended += (_, __) => _agentRepository.RepositoryStatusChanged -= RepositoryStatusChanged;

            lock (_lock)
            {
                // Restarts the timeout from job start, so time spent before DoJob does not count
                // against the sync timeout.
                _lastUpdateTime = DateTime.UtcNow;
            }

            while (_remoteJobStatus != JobStatus.Succeed)
            {
                // WaitOne returns true within two seconds once cancellation is signalled, and the
                // throw then ends the job as cancelled.
                if (this.CancellationToken.WaitHandle.WaitOne(2 * 1000))
                {
                    this.CancellationToken.ThrowIfCancellationRequested();
                }

                if (_remoteJobStatus == JobStatus.Cancelled)
                {
                    // Starts the local cancel; on the next pass WaitOne sees the signalled token
                    // and throws.
                    Cancel();
                }

                if (_remoteJobStatus == JobStatus.Failed)
                {
                    // Rethrows the exception held in the FailureReason that the sync copied from
                    // the source.
                    throw this.FailureReason.ServerException.Exception;
                }

                lock (_lock)
                {
                    // With a 5 minute timeout, a last sync at 10:00:00 and a check at 10:05:01,
                    // the gap is just over the limit and a TimeoutException fails the job.
                    if (DateTime.UtcNow - _lastUpdateTime > Request.RemoteReplicationSyncJobTimeout)
                    {
                        throw new TimeoutException(ReplicationLocalization.RemoteReplicationJobTimeout);
                    }
                }
            }
            // Runs only after the source reports Succeed and raises free-space events for the
            // repository.
            _agentRepository.ValidateFreeSpace(EventGenerator);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We don't ever want to fail here.")]
        private void RepositoryStatusChanged(object sender, RepositoryStatusChangedEventArgs e)
        {
            // Reacts only to an unmount, and only while the job is still running.
            if (e.NewStatus != RepositoryStatus.Unmounted || IsDone)
            {
                return;
            }

            Logger.Info("Cancelling replication transfer {0} due to repository {1} ({2}) being unmounted", Id, e.RepositoryName, e.RepositoryId);

            try
            {
                // Exceptions are swallowed so an unmount handler never fails, and the wait below
                // still runs.
                Cancel();
            }
            catch { }

            // Now wait for replication to exit just in case (safety-net)
            // giving it 60 seconds to do wrap-up.
            // Either the replication finishes (success/failed/cancelled)
            // or the seconds expire and we leave guessing it has exited.
            // Prevents repository from dismounted while still active.
            try
            {
                Task.WaitMinuteForCompletion();
            }
            catch { }
        }
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "No, it`s ok")]
        private void CreateChildJobs(IEnumerable<BackgroundJobInfo> childJobsInfo)
        {
            foreach (BackgroundJobInfo childJobsInfo1 in childJobsInfo)
            {
                RemoteReplicationChildJobRequest request;

                // Update metadata (collect file signatures)
                if (childJobsInfo1.JobType == BackgroundJobType.ReplicationUpdateMetadataJob ||
                    childJobsInfo1.JobClassName == typeof(ReplicationUpdateMetadataJob).Name)
                {
                    request = new RemoteReplicationUpdateMetadataJobRequest();
                }
                else
                    // Remote volume images deleter
                    if (childJobsInfo1.JobType == BackgroundJobType.RemoteReplicationDeleteVolumeImagesJob ||
                        childJobsInfo1.JobClassName == typeof(ReplicationDeleteVolumeImagesJob).Name)
                    {
                        request = new RemoteReplicationDeleteVolumeImagesJobRequest();
                    }
                    else
                        // Remote rollup
                        if (childJobsInfo1.JobType == BackgroundJobType.RemoteRollupRollupAgentJob ||
                            childJobsInfo1.JobClassName == typeof(ReplicationRollupJob).Name)
                        {
                            request = new RemoteReplicationRollupJobRequest();
                        }
                        else
                            // Remote transfer job
                            if (childJobsInfo1.JobType == BackgroundJobType.RemoteReplicationTransferJob ||
                                childJobsInfo1.JobClassName == typeof(ReplicationTransferJob).Name)
                            {
                                request = new RemoteReplicationTransferJobRequest();
                            }
                            else
                                // Update Exchange Dlls
                                if (childJobsInfo1.JobType == BackgroundJobType.ReplicationUploadExchangeDllsJob)
                                {
                                    request = new RemoteReplicationUploadExchangeDllsJobRequest();
                                    ((RemoteReplicationUploadExchangeDllsJobRequest)request).ExchangeVersions = ((ReplicationUploadExchangeDllsJobRequest)childJobsInfo1.Request).ExchangeVersions;
                                }

                                else
                                {
                                    // Child jobs for remote core may be not supported on the master core yet
                                    // Ignore them in this case
                                    continue;
                                }

                // The remote child's Id goes on as JobId, and the source's work unit and summary
                // are copied as they are.
                request.JobId = childJobsInfo1.Id;
                request.JobProgressUnit = JobProgressUnit.Parse(childJobsInfo1.WorkUnit);
                request.RemoteMasterAgent = _remoteReplicatedMasterAgent;
                request.ParentBackgroundJob = this;
                request.Summary = childJobsInfo1.Summary;
                // Every child gets the parent's agent ids, this job as parent, and the remote
                // agent resolved during initialization.
                request.AgentIds.AddRange(Request.AgentIds);

                var job = (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(request);

                // The builder's result is cast to IChildBackgroundJob, then registered so it
                // appears in ChildJobs for syncs, VolumeImages and the end-of-job check.
                AddChildJob(job);
            }
        }

        /// <summary>
        /// Builds the info returned to the source core, starting from this job's current info.
        /// </summary>
        private BackgroundJobInfo GetJobInfoForMasterCore()
        {
            var jobInfo = SelectInfo();
            if (jobInfo.ChildJobsInfo != null)
            {
                foreach (var transferJobInfo in jobInfo.ChildJobsInfo)
                {
                    if (transferJobInfo.Request is RemoteReplicationTransferJobRequest)
                    {
                        // Transfer child requests are set to null in the returned info, and other
                        // child requests are left in place.
                        transferJobInfo.Request = null;
                    }
                }
            }

            return jobInfo;
        }
        #endregion
    }

    /// <summary>
    /// Holds the four injected services and creates a new helper for child jobs on each call.
    /// </summary>
    public class RemoteReplicationChildJobsFactory : IRemoteReplicationChildJobsFactory
    {
        private readonly IRollupFactory _rollupFactory;
        private readonly IRecoveryPointsService _recoveryPointsService;
        private readonly IAgentsProvider _agentsProvider;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;

        public RemoteReplicationChildJobsFactory(IRollupFactory rollupFactory,
            IRecoveryPointsService recoveryPointsService,
            IAgentsProvider agentsProvider,
            IRecoveryPointsProvider recoveryPointsProvider)
        {
            _rollupFactory = rollupFactory;
            _recoveryPointsService = recoveryPointsService;
            _agentsProvider = agentsProvider;
            _recoveryPointsProvider = recoveryPointsProvider;
        }

        public IRemoteRollupExecutor CreateRemoteRollupExecutor()
        {
            // The rollup executor receives the agents provider and the rollup factory.
            return new RemoteRollupExecutor(_agentsProvider, _rollupFactory);
        }

        public IRemoteVolumeImagesDeleter CreateRemoteVolumeImagesDeleter()
        {
            // The deleter receives the recovery points service and provider.
            return new RemoteVolumeImagesDeleter(_recoveryPointsService, _recoveryPointsProvider);
        }

        public IRemoteMetadataUpdater CreateRemoteMetadataUpdater()
        {
            // The metadata updater needs only the recovery points provider.
            return new RemoteMetadataUpdater(_recoveryPointsProvider);
        }
    }
}
