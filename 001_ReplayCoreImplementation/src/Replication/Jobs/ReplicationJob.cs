/*
 * Drives one outgoing replication run from the source side. InitializeJobInternal must run first:
 * it resolves the target Core and its replicated agent, which DoJob and every sync rely on, and it
 * hooks the final sync to Ended. DoJob verifies, plans, creates the children and starts the mirror
 * job on the target; while the children run, a long-running task calls SyncWithTarget every two
 * seconds. Two pieces of state cross threads: _remoteJobStarted, read under _syncLock so that
 * syncs do nothing until the mirror job exists, and _transmittedData, which is set from transfer
 * child events and read by SelectInfo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Jobs;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.Replication.Jobs
{
    /// <summary>
    /// The outgoing replication of one agent to one target Core. It compares the recovery points of
    /// both sides, creates one child job for each kind of work the plan holds (delete, rollup,
    /// metadata update, Exchange libraries upload, transfer), starts the mirror job on the target,
    /// then runs the children one after another while it keeps the target in step.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It's correct.")]
    [BackgroundJobStaticInfo(BackgroundJobType.Replication, IsCancelable = true, JobKind = BackgroundJobKind.Long, JobProgressUnitName = "bytes")]
    public class ReplicationJob : ParentBackgroundJob, IReplicationJob
    {
        /// <summary>
        /// How often the state of this job is pushed to the target and the target's progress read back.
        /// </summary>
        private static readonly TimeSpan SyncInterval = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Guards only _remoteJobStarted, which DoJob sets and which the sync loop and the Ended
        /// handler read from other threads.
        /// </summary>
        private readonly object _syncLock = new object();

        /// <summary>
        /// Resolved in InitializeJobInternal and used unchecked afterwards, so DoJob and the sync
        /// methods depend on initialization having run.
        /// </summary>
        private IRemoteSlaveCore _slaveCore;
        private IRemoteReplicatedSlaveAgent _slaveAgent;
        /// <summary>
        /// Stays false when no child is planned or when the start request throws, which turns every
        /// later sync, including the final one, into a no-op.
        /// </summary>
        private bool _remoteJobStarted;
        /// <summary>
        /// Copied from the transfer child on each of its change events, so it holds the last value
        /// that child reported.
        /// </summary>
        private ulong _transmittedData;

        public ReplicationJob(ReplicationJobRequest request)
            : base(request)
        {
            // The rate comes from the transfer child, not from the base calculation.
            AutoRateCalculation = false;
        }

        public new ReplicationJobRequest Request
        {
            get { return (ReplicationJobRequest)base.Request; }
        }

        /// <summary>
        /// Single throws unless the request names exactly one agent, so a request with zero or two
        /// agents fails on the first read.
        /// </summary>
        public Guid AgentId
        {
            get { return Request.AgentIds.Single(); }
        }

        public Guid SlaveCoreId
        {
            get { return Request.RemoteSlaveCoreId; }
        }

        /// <summary>
        /// These properties are used from InitializeJobInternal on, so they must be filled before
        /// the job is initialized.
        /// </summary>
        [ExternalDependency]
        public IRemoteCoresProvider RemoteCoresProvider { get; set; }

        [ExternalDependency]
        public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        [ExternalDependency]
        public IReplicationSynchronizerFactory ReplicationSynchronizerFactory { get; set; }

        [ExternalDependency]
        public IReplicationServiceInternal ReplicationService { get; set; }

        [ExternalDependency]
        public IExchangeService ExchangeService { get; set; }

        protected override Action JobActionInternal
        {
            get { return DoJob; }
        }

        /// <summary>
        /// Adds the transferred byte count to the base info; this info is what the target receives
        /// at start and on every sync.
        /// </summary>
        public override BackgroundJobInfo SelectInfo()
        {
            BackgroundJobInfo info = base.SelectInfo();
            info.TransmittedData = _transmittedData;
            return info;
        }

        protected override void InitializeJobInternal()
        {
            // Looked up once here and reused for the whole run, including the sync that follows
            // the end of the job.
            _slaveCore = RemoteCoresProvider.AllSlaveCores[SlaveCoreId];
            _slaveAgent = _slaveCore.FindReplicatedAgentByIdWithVerify(AgentId);

            Summary = SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.ReplicatingTo, _slaveCore.DisplayName);

            // The final state reaches the target after the job has ended, so the mirror job there
            // stops with the same status.
            Ended += (sender, args) => SyncWithTargetOnEnd();
        }

        /// <summary>
        /// Bytes and time remaining follow the transfer child on every event, but rate and unit
        /// only while it is in progress, so the last running rate stays shown.
        /// </summary>
        protected override void OnChildJobChanged(object sender, BackgroundJobEventArgs args)
        {
            base.OnChildJobChanged(sender, args);

            var transferJob = sender as IReplicationTransferJob;
            if (transferJob != null)
            {
                _transmittedData = transferJob.TransmittedData;
                EstimatedTimeRemaining = transferJob.EstimatedTimeRemaining;
                if (transferJob.Status == JobStatus.InProgress)
                {
                    Rate = transferJob.Rate;
                    WorkUnit = transferJob.WorkUnit;
                }
            }
        }

        private void DoJob()
        {
            Logger.Debug("Replication job '{0}' of agent '{1}' to the remote slave core '{2}' ({3}) started.", Id, _slaveAgent.DisplayName, _slaveCore.DisplayName, SlaveCoreId);

            _slaveAgent.VerifyReplicationAvailability(Request.Force, Request.ForceFixOrphans, Request.ForcedVolumeImageIds);

            Phase = ReplicationLocalization.SynchronizationRecoveryPoints;
            ReplicationSynchronizationPlan plan = BuildPlan();
            // Cancellation during planning is honored here, before any child or remote job exists.
            CancellationToken.ThrowIfCancellationRequested();

            CreateChildJobs(plan);
            // With an empty plan no remote job starts, so the final sync on Ended finds
            // _remoteJobStarted false and sends nothing.
            if (!ChildJobs.Any())
            {
                Logger.Debug("Replication job '{0}': the target Core already holds every recovery point of agent '{1}'.", Id, AgentId);
                return;
            }

            // Started before the sync task, so the first sync already has a mirror job to find on
            // the target.
            StartRemoteJob();

            using (var stopSync = new CancellationTokenSource())
            {
                // LongRunning suits a loop that blocks on a wait handle for the whole run instead
                // of holding a pool thread.
                Task syncTask = Task.Factory.StartNew(() => SyncLoop(stopSync.Token), TaskCreationOptions.LongRunning);
                try
                {
                    // Children run one after another; the phase shows the one now running.
                    foreach (IChildBackgroundJob job in ChildJobs)
                    {
                        // The parent checks its own cancellation only between children, so a
                        // cancelled run stops before the next child starts.
                        CancellationToken.ThrowIfCancellationRequested();
                        Phase = job.Summary;
                        // Children run in the order CreateChildJobs added them (delete, rollup,
                        // metadata update, Exchange libraries upload, transfer), and each must
                        // finish before the next starts.
                        job.StartJob();
                        job.Wait();
                    }
                }
                finally
                {
                    // The loop is stopped and awaited even when a child throws, so no periodic
                    // sync is still running once DoJob leaves.
                    stopSync.Cancel();
                    syncTask.Wait();
                }
            }

            var transferredImages = plan.VolumeImagesToTransfer.ToList();
            if (transferredImages.Any())
            {
                // The newest creation time among the transferred images becomes the agent's latest
                // replicated point; for images created at 1:00 and 3:00 UTC, 3:00 is stored.
                _slaveAgent.SetLatestReplicatedRecoveryPoint(transferredImages.Max(x => x.UtcCreatedTimestamp));
            }

            Logger.Debug("Replication job '{0}' finished successfully.", Id);
        }

        private ReplicationSynchronizationPlan BuildPlan()
        {
            List<IVolumeImage> masterVolumeImages = RecoveryPointsProvider
                .QueryRecoveryPoints(AgentId, false, false)
                .Values
                .SelectMany(rp => rp.VolumeImages)
                .ToList();

            List<SummaryReplicatedVolumeImageInfo> slaveVolumeImages = _slaveAgent.GetBasicReplicatedVolumeImagesInfo54X().ToList();
            // An orphan whose id is already in the regular list is skipped: with regular ids A and
            // B and orphans B and C, only C is added.
            if (Request.ForceFixOrphans)
            {
                // Orphans on the target are compared too, so they are deleted or sent again.
                slaveVolumeImages.AddRange(_slaveAgent.GetOrphanedReplicatedVolumeImagesInfo54X()
                    .Where(orphan => slaveVolumeImages.All(x => x.Id != orphan.Id)));
            }

            IReplicationSynchronizer synchronizer = ReplicationSynchronizerFactory.Create(Request.ReplicationMode);
            ReplicationSynchronizationPlan plan = synchronizer.BuildSynchronizationPlan(
                AgentId,
                SlaveCoreId,
                masterVolumeImages,
                slaveVolumeImages,
                Request.ForcedVolumeImageIds,
                Request.ForceFixOrphans,
                CancellationToken);

            // Images forced by the user are sent again even when the target already has them.
            if (Request.ForcedVolumeImageIds != null && Request.ForcedVolumeImageIds.Any())
            {
                var forced = masterVolumeImages.Where(x => Request.ForcedVolumeImageIds.Contains(x.Id));
                // Union leaves out forced images that are already planned, as judged by
                // IVolumeImage equality, and the result replaces the plan's list.
                plan.VolumeImagesToTransfer = plan.VolumeImagesToTransfer.Union(forced).ToList();
            }

            return plan;
        }

        /// <summary>
        /// Each kind of child is created only when its list is non-empty, and the order of the
        /// AddChild calls fixes the order in which DoJob runs them.
        /// </summary>
        private void CreateChildJobs(ReplicationSynchronizationPlan plan)
        {
            var volumeImagesToDelete = plan.VolumeImagesToDelete.ToList();
            if (volumeImagesToDelete.Any())
            {
                var request = new ReplicationDeleteVolumeImagesJobRequest { SlaveCoreId = SlaveCoreId, ParentBackgroundJob = this };
                request.AgentIds.Add(AgentId);
                request.VolumeImagesToDelete.AddRange(volumeImagesToDelete);
                AddChild(request);
            }

            var granularityCells = plan.GranularityCellsToRollup.ToList();
            if (granularityCells.Any())
            {
                var request = new ReplicationRollupJobRequest { SlaveCoreId = SlaveCoreId, ParentBackgroundJob = this };
                request.AgentIds.Add(AgentId);
                request.GranularityCellsToRollup.AddRange(granularityCells);
                AddChild(request);
            }

            var metadataToUpdate = plan.VolumeImagesToUpdateMetadata.ToList();
            if (metadataToUpdate.Any())
            {
                var request = new ReplicationUpdateMetadataJobRequest { SlaveCoreId = SlaveCoreId, ParentBackgroundJob = this };
                request.AgentIds.Add(AgentId);
                request.VolumeImagesToUpdateMetadata.AddRange(metadataToUpdate);
                AddChild(request);
            }

            var volumeImagesToTransfer = plan.VolumeImagesToTransfer.ToList();
            if (volumeImagesToTransfer.Any())
            {
                // Exchange libraries go first, so the target can check the databases of the images that follow.
                ReplicationUploadExchangeDllsJobRequest uploadRequest = ExchangeService.CreateUploadExchangeDllsRequest(SlaveCoreId, volumeImagesToTransfer);
                // A null request means no upload child is added; the transfer child is created
                // anyway.
                if (uploadRequest != null)
                {
                    uploadRequest.ParentBackgroundJob = this;
                    uploadRequest.AgentIds.Add(AgentId);
                    AddChild(uploadRequest);
                }

                ReplicationServiceConfiguration configuration = ReplicationService.ReadConfiguration();
                var request = new ReplicationTransferJobRequest
                              {
                                  SlaveCoreId = SlaveCoreId,
                                  MaxTransferSpeed = Request.MaxTransferSpeed,
                                  NumberParallelPipelines = Request.MaxParallelStreams,
                                  SessionTimeout = configuration.VolumeImageSessionTimeout,
                                  ReplicationMode = Request.ReplicationMode,
                                  ParentBackgroundJob = this
                              };
                request.AgentIds.Add(AgentId);
                // Images are queued oldest first by creation time, and only their ids go into the
                // request.
                request.VolumeImagesToTransfer.AddRange(volumeImagesToTransfer
                    .OrderBy(x => x.UtcCreatedTimestamp)
                    .Select(x => x.Id));
                AddChild(request);
            }
        }

        /// <summary>
        /// The builder's result is cast to a child job, so a request that does not build one throws
        /// here.
        /// </summary>
        private void AddChild(ChildBackgroundJobRequest request)
        {
            var job = (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(request);
            AddChildJob(job);
        }

        private void StartRemoteJob()
        {
            var request = new RemoteReplicationJobRequest
                          {
                              // The mirror job on the target takes the id of this job, so later syncs find it.
                              JobId = Id,
                              BackgroundJobInfo = SelectInfo(),
                              RemoteReplicationSyncJobTimeout = ReplicationService.ReadConfiguration().RemoteReplicationSyncJobTimeout
                          };
            request.AgentIds.Add(AgentId);

            _slaveAgent.StartRemoteReplicationJob(request);
            // The flag is set only after the start call returns, so if that call throws, no sync
            // is ever sent.
            lock (_syncLock)
            {
                _remoteJobStarted = true;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "A failed sync is retried on the next pass.")]
        private void SyncLoop(CancellationToken stopToken)
        {
            // WaitOne returns false on each two-second timeout, which triggers a sync, and true
            // once stop is signaled, which ends the loop.
            while (!stopToken.WaitHandle.WaitOne(SyncInterval))
            {
                try
                {
                    SyncWithTarget();
                }
                catch (Exception ex)
                {
                    Logger.Debug("Replication job '{0}': synchronization with the target Core failed: {1}", Id, ex.Message);
                }
            }
        }

        /// <summary>
        /// Sends the state of this job and copies the target's progress into the echoed children,
        /// matched by id (the target's children take the ids of these).
        /// </summary>
        private void SyncWithTarget()
        {
            lock (_syncLock)
            {
                if (!_remoteJobStarted)
                {
                    return;
                }
            }

            // Each sync sends this job's current info and gets the mirror job's info back; a null
            // reply, or one without child info, changes nothing.
            BackgroundJobInfo remoteInfo = _slaveAgent.SyncRemoteReplicationJob(new RemoteSyncReplicationJobRequest { BackgroundJobInfo = SelectInfo() });
            if (remoteInfo == null || remoteInfo.ChildJobsInfo == null)
            {
                return;
            }

            // Only echoed children are updated, each from the target child with its own id; a
            // local child the target has not reported keeps its state.
            foreach (var child in ChildJobs.OfType<IChildReplicationEchoedJob>())
            {
                var childInfo = remoteInfo.ChildJobsInfo.FirstOrDefault(x => x.Id == child.Id);
                if (childInfo != null)
                {
                    child.UpdateJobInfo(childInfo);
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "The job has ended; the target times out on its own when it cannot be reached.")]
        private void SyncWithTargetOnEnd()
        {
            try
            {
                SyncWithTarget();
            }
            catch (Exception ex)
            {
                Logger.Debug("Replication job '{0}': the final state could not be sent to the target Core: {1}", Id, ex.Message);
            }
        }
    }
}
