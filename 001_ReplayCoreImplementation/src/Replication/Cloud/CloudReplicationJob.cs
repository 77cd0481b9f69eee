/*
 * Replicates one agent's recovery points to the cloud as a parent background job that reports to a
 * cloud command. InitializeJobInternal must run before DoJob: it resolves the single agent, opens
 * a commands-service channel, marks the command in progress and hooks the progress and end
 * handlers. DoJob compares recovery points already replicated to the cloud with local points in
 * Created, ConsistencyCheckInProgress or Corrupted status and builds a plan. It then runs one
 * transfer child job built from that plan. Child changes feed phase, rate, remaining time and
 * transmitted bytes back to this job, and its final status is sent to the command service.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Cloud.Common.Communication.Wcf;
using Cloud.Common.Contracts.Commands;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.CloudCommunication;
using Replay.Core.Contracts.CloudStorage;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Components;
using Replay.Core.Contracts.Replication.Cloud;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.Replication.Cloud
{
    [BackgroundJobStaticInfo(BackgroundJobType.CloudReplicationJob, IsCancelable = true, JobKind = BackgroundJobKind.Long, JobProgressUnitName = "bytes")]
    public class CloudReplicationJob : ParentBackgroundJob, ICloudReplicationJob
    {
        /// <summary>
        /// Set in InitializeJobInternal; AgentId dereferences it, so nothing that reads AgentId may
        /// run before initialization.
        /// </summary>
        private Core.Contracts.Agents.IAgent _agent;
        /// <summary>
        /// Channel created during initialization and shared by the progress and end handlers, which
        /// log its failures instead of failing the job.
        /// </summary>
        private global::Cloud.Common.Contracts.Commands.ICommandsService _commandsServiceClient;
        /// <summary>
        /// Total TransmittedData of all transfer children, recomputed on each child change and
        /// exposed through SelectInfo.
        /// </summary>
        private ulong _transmittedData;

        #region Constructors

        public CloudReplicationJob(CloudReplicationJobRequest request) : base(request)
        {
            // Rate is not computed here; it is copied from the running transfer child and averaged
            // across transfer children when the job ends.
            AutoRateCalculation = false;
        }

        #endregion


        #region Properties

        public new CloudReplicationJobRequest Request
        {
            // The cast holds because the constructor only accepts a CloudReplicationJobRequest.
            get { return (CloudReplicationJobRequest) base.Request; }
        }

        public Guid AgentId => _agent.Id;

        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        [ExternalDependency]
        public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        [ExternalDependency]
        public ICloudCertificateService CloudCertificateService { get; set; }

        [ExternalDependency]
        public global::Cloud.Common.Communication.Wcf.ICloudChannelFactory<global::Cloud.Common.Contracts.Commands.ICommandsService> CommandsServiceChannelFactory { get; set; }

        protected override Action JobActionInternal => DoJob;

        #endregion


        #region IBackgroundJobClone Members

        public override BackgroundJobInfo SelectInfo()
        {
            BackgroundJobInfo backgroundJobInfo = base.SelectInfo();

            backgroundJobInfo.TransmittedData = _transmittedData;
            return backgroundJobInfo;
        }

        #endregion

        #region Overriden Methods

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "As design")]
        protected override void InitializeJobInternal()
        {
            Ended += UpdateRateOnEndedHandler;
            Ended += UpdateCommandOnEndedHandler;

            // Fires on every change; UpdateReplicationCommandProgress drops calls made while the
            // job is not InProgress.
            Changed += (_, __) => UpdateReplicationCommandProgress();

            // Single() throws InvalidOperationException unless the request holds exactly one agent
            // id.
            _agent = AgentsProvider.AllAgents[Request.AgentIds.Single()];

            // The cloud certificate is fetched with the job's cancellation token, so cancelling
            // during initialization can stop this call.
            _commandsServiceClient =
                CommandsServiceChannelFactory.CreateChannel(CloudCertificateService.GetCloudCertificate(CancellationToken));
            // The command is marked in progress before any replication work starts.
            _commandsServiceClient.SetInProgress(Request.CommandId);

            Summary = SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.CloudReplicationOfAgent, _agent.DisplayName);
        }

        protected override void OnChildJobChanged(object sender, BackgroundJobEventArgs args)
        {
            base.OnChildJobChanged(sender, args);

            // Only transfer children drive ETA and phase; rate and work unit are copied only while
            // the child runs, so a child that is not InProgress leaves them unchanged.
            if (sender is IBackgroundJob job && job is ICloudReplicationTransferJob)
            {
                EstimatedTimeRemaining = job.EstimatedTimeRemaining;
                Phase = job.Phase;
                if (job.Status == JobStatus.InProgress)
                {
                    Rate = job.Rate;
                    WorkUnit = job.WorkUnit;
                }
            }

            // Summed as long because LINQ has no ulong Sum; children at 100 and 250 bytes give
            // 350. The long Sum is checked and throws OverflowException past long.MaxValue.
            _transmittedData = (ulong) ChildJobs.Select(x => x as ICloudReplicationTransferJob).Where(x => x != null).Sum(x => (long) x.TransmittedData);
        }

        #endregion


        private void DoJob()
        {
            // Only cloud points flagged IsReplicated count as already present in the cloud.
            List<ICloudRecoveryPoint> cloudRecoveryPoints =
                RecoveryPointsProvider.QueryCloudRecoveryPoints(AgentId).Values
                    .Where(x => x.IsReplicated)
                    .ToList();

            List<IRecoveryPoint> recoveryPointsToReplicate = GetAvailableForReplicationRecoveryPoints().ToList();

            // The plan provides the ordered points to send, incomplete volume images, the last
            // cloud point and chain updates.
            var planBuilder = new CloudReplicationPlanBuilder(cloudRecoveryPoints, recoveryPointsToReplicate);
            CloudReplicationPlan plan = planBuilder.Build();

            AddReplicationTransferJob(plan);

            // Children run one after another; Phase shows each child's summary and Wait blocks
            // until that child finishes.
            foreach (IChildBackgroundJob job in ChildJobs)
            {
                Phase = job.Summary;
                job.StartJob();
                job.Wait();
            }
        }

        private void AddReplicationTransferJob(CloudReplicationPlan plan)
        {
            // Copies the plan into the child request; LastCloudRecoveryPointId is null when the
            // plan has no last cloud point.
            var transferJobRequest = new CloudReplicationTransferJobRequest
            {
                AgentIds = Request.AgentIds,
                RecoveryPointIds = new RecoveryPointIdsCollection(plan.OrderedRecoveryPoints.Select(x => x.Id)),
                IncompleteVolumeImageIds = new VolumeImageIdsCollection(plan.IncompleteVolumeImageIds),
                LastCloudRecoveryPointId = plan.LastCloudRecoveryPoint?.Id,
                VolumeImageChainUpdates = plan.CloudVolumeImageChainsInfo,
                ParentBackgroundJob = this
            };

            Logger.Debug("{0} incomplete volume images were found; {1} recovery points were chosen for replication",
                transferJobRequest.IncompleteVolumeImageIds.Count, transferJobRequest.RecoveryPointIds.Count);

            // The cast throws InvalidCastException if the builder returns another job type.
            var job = (ICloudReplicationTransferJob) BackgroundJobInstanceBuilder.CreateJob(transferJobRequest);

            AddChildJob(job);
        }

        private IEnumerable<IRecoveryPoint> GetAvailableForReplicationRecoveryPoints()
        {
            IReadOnlyDictionary<string, IRecoveryPoint> availableRecoveryPoints =
                RecoveryPointsProvider.QueryRecoveryPoints(AgentId, false, false);

            // Statuses are read through GetInfo once per point as the sequence is enumerated.
            return availableRecoveryPoints.Values.Where(IsRecoveryPointSuitableForReplication);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "As design")]
        private void UpdateReplicationCommandProgress()
        {
            // Skips reporting before the job starts and after it ends, when the end handler owns
            // the command state.
            if (Status != JobStatus.InProgress)
            {
                return;
            }

            try
            {
                var progress = new SimpleCommandProgress
                {
                    ProgressPercentage = Progress /(double)TotalWork,
                };
                _commandsServiceClient.SetProgress(Request.CommandId, progress);
            }
            catch (Exception e)
            {
                string message = string.Format(CultureInfo.InvariantCulture, "Failed to update command progress. Command id: '{0}'", Request.CommandId);
                Logger.ErrorException(e, message);
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "As design")]
        private void UpdateCommandOnEndedHandler(object sender, BackgroundJobEventArgs backgroundJobEventArgs)
        {
            try
            {
                switch (backgroundJobEventArgs.Info.Status)
                {
                    case JobStatus.Succeeded:
                        _commandsServiceClient.SetCompleted(Request.CommandId);
                        break;
                    case JobStatus.Failed:
                        // If FailureReason is null, the NullReferenceException is caught and
                        // logged below.
                        _commandsServiceClient.SetFailed(Request.CommandId, backgroundJobEventArgs.Info.FailureReason.Message);
                        break;
                    case JobStatus.Cancelled:
                        _commandsServiceClient.SetCancelled(Request.CommandId);
                        break;
                    default:
                        // Any other final status ends up in the catch below and is logged with the
                        // command id.
                        throw new ArgumentOutOfRangeException(nameof(backgroundJobEventArgs), backgroundJobEventArgs.Info.Status,
                            SafeFormatter.Format(ReplicationLocalization.Culture, "Unexpected job status"));
                }
            }
            catch (Exception e)
            {
                string message = string.Format(CultureInfo.InvariantCulture,
                    "Failed to update command on ended. Job status: '{0}', command id: '{1}'", backgroundJobEventArgs.Info.Status, Request.CommandId);
                Logger.ErrorException(e, message);
            }
        }

        private void UpdateRateOnEndedHandler(object sender, BackgroundJobEventArgs backgroundJobEventArgs)
        {
            IChildBackgroundJob[] transferJobs = ChildJobs.Where(x => x is ICloudReplicationTransferJob).ToArray();

            if (transferJobs.Any())
            {
                // Plain average of transfer child rates, e.g. 10 and 30 give 20; with no transfer
                // children Rate is left unchanged.
                Rate = transferJobs.Sum(x => x.Rate) / transferJobs.Count();
            }
        }

        private static bool IsRecoveryPointSuitableForReplication(IRecoveryPoint recoveryPoint)
        {
            RecoveryPointInfo recoveryPointInfo = recoveryPoint.GetInfo();

            // Points in any other status are not offered to the replication plan.
            return recoveryPointInfo.Status == RecoveryPointStatus.ConsistencyCheckInProgress
                   || recoveryPointInfo.Status == RecoveryPointStatus.Created
                   || recoveryPointInfo.Status == RecoveryPointStatus.Corrupted;
        }
    }
}
