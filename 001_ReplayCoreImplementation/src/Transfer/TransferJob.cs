/*
 * Runs one transfer as a parent job. InitializeJobInternal sets the summary. DoTransfer then
 * resolves the machine and the repository, takes a snapshot through the client the selector picks,
 * starts one child job per volume snapshot and waits for them all. Progress and total work are
 * recomputed as byte sums whenever a child changes. Once the snapshot exists, it is deleted in a
 * finally block whatever follows, and the succeeded flag tells the machine the outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Cloud.DRaaS.Common.Contracts.Transfer;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;
using Replay.Reporting.Contracts;
using Replay.Core.Contracts.Utilities;

namespace Replay.Core.Implementation.Transfer
{
    /// <summary>
    /// The transfer of one protection group of a protected machine: it takes a snapshot of the
    /// group's volumes on the machine, runs one volume transfer job per volume of the snapshot
    /// side by side, and deletes the snapshot at the end, telling the machine whether the
    /// transfer succeeded so it keeps or drops its change logs.
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.TransferJob, IsCancelable = true, JobProgressUnitName = "bytes")]
    public class TransferJob : ParentBackgroundJob, ITransferJob
    {
        private IBackgroundJobReportingComponent _reportingComponent;

        public TransferJob(TransferJobRequest request)
            : base(request)
        {
        }

        /// <summary>
        /// Hides the base Request with its typed form; the cast throws if the base request is of
        /// another type.
        /// </summary>
        public new TransferJobRequest Request => (TransferJobRequest)base.Request;

        /// <summary>
        /// The first agent id, or Guid.Empty for an empty list; GetAgent instead demands exactly
        /// one id.
        /// </summary>
        public Guid SourceAgentId => Request.AgentIds.FirstOrDefault();

        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }

        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        [ExternalDependency]
        public IVolumeTransferJobRequestFactory VolumeTransferJobRequestFactory { get; set; }

        [ExternalDependency]
        public ITransferAgentClientSelector TransferAgentClientSelector { get; set; }

        /// <summary>
        /// The reporting component sees the child jobs at the time it is first asked for, which
        /// decides between a failed and a partially failed event.
        /// </summary>
        public override IBackgroundJobReportingComponent ReportingComponent
        {
            get
            {
                // A missing volume list reaches the component as an empty string rather than null;
                // the ?? assignment builds the component once and returns the same one afterwards.
                return _reportingComponent ?? (_reportingComponent = new TransferJobReportingComponent(this, Request.VolumeNames == null ? string.Empty : Request.VolumeNames.ToString()));
            }
        }

        protected override Action JobActionInternal => DoTransfer;

        protected override void InitializeJobInternal()
        {
            var agent = GetAgent();
            // The cloud wording is used only when a configuration exists and enables cloud
            // transfer; a null configuration gives the plain wording. GetAgent throws here if the
            // machine is not protected.
            Summary = SafeFormatter.Format(TransferLocalization.Culture,
                Request.TransferConfiguration != null && Request.TransferConfiguration.EnableCloudTransfer ? TransferLocalization.CloudTransferOfVolumesFromAgent : TransferLocalization.TransferOfVolumesFromAgent,
                agent.DisplayName);
        }

        protected override void OnChildJobChanged(object sender, BackgroundJobEventArgs args)
        {
            base.OnChildJobChanged(sender, args);

            // The transfer's progress is the sum of its volumes' progress, in bytes.
            var childJobs = ChildJobs.ToList();
            // ToList takes one snapshot of the children, so both sums see the same jobs. Example:
            // volumes of 10 GB and 20 GB with 4 GB and 5 GB done give a total of 30 GB and
            // progress of 9 GB.
            TotalWork = childJobs.Aggregate(0UL, (sum, job) => sum + job.TotalWork);
            Progress = childJobs.Aggregate(0UL, (sum, job) => sum + job.Progress);
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "The job joins the agent, the repository and its child jobs")]
        private void DoTransfer()
        {
            // These lookups and checks all throw before anything on the machine is touched, so a
            // missing machine, repository, metadata or volume list fails the job with no snapshot
            // to clean up.
            var agent = GetAgent();
            var repository = GetRepository();
            var agentMetadata = agent.GetCachedMetadata(true);
            if (agentMetadata == null)
            {
                throw new InvalidOperationException(SafeFormatter.Format(TransferLocalization.Culture, TransferLocalization.AgentMetadataIsNull, agent.DisplayName));
            }

            if (Request.VolumeNames == null || Request.VolumeNames.Count == 0)
            {
                throw new InvalidOperationException(TransferLocalization.AgentHasNoProtectedVolumes);
            }

            // This object is shared by reference with groupItem and every child request. The
            // UtcTimestamp set after the snapshot is therefore seen by the children, which are
            // created later.
            var parameters = new TransferParameters
            {
                Id = Id,
                Key = Request.Key,
                Agent = agent,
                Repository = repository,
                TransferConfiguration = Request.TransferConfiguration
            };

            var groupItem = new TransferGroupItem
            {
                Parameters = parameters,
                AgentMetadata = agentMetadata
            };

            var transferAgentClient = TransferAgentClientSelector.GetTransferAgentClient(groupItem);

            Status = JobStatus.Running;
            Phase = TransferPhase.TakingSnapshot.ToString();
            var snapshotRequest = new TakeSnapshotRequest { Volumes = new VolumeNameCollection(Request.VolumeNames) };
            groupItem.TakeSnapshotResponse = transferAgentClient.TakeSnapshot(Request.TransferConfiguration.SnapshotTimeout, snapshotRequest, CancellationToken);
            // The timestamp is taken once the snapshot call returns, not at job start.
            parameters.UtcTimestamp = DateTime.UtcNow;
            var snapshotSetId = groupItem.TakeSnapshotResponse.SnapshotSetId;
            Logger.Info("Snapshot '{0}' of {1} volume(s) of '{2}' is taken", snapshotSetId, groupItem.TakeSnapshotResponse.VolumeSnapshots.Count, agent.DisplayName);

            // Stays false unless every step below ends without an exception, cancellation
            // included, so the finally block reports failure by default.
            bool succeeded = false;
            try
            {
                foreach (var volumeSnapshot in groupItem.TakeSnapshotResponse.VolumeSnapshots)
                {
                    // One child per entry in the response's VolumeSnapshots; a requested volume
                    // missing from the response gets no job.
                    AddChildJob(CreateVolumeTransferJob(groupItem, volumeSnapshot.Key, volumeSnapshot.Value));
                }

                Status = JobStatus.Transferring;
                Phase = TransferPhase.Transferring.ToString();
                var childJobs = ChildJobs.ToList();
                // Every child is started before any is waited on, so the volumes transfer side by
                // side; the second pass blocks until the slowest one ends.
                childJobs.ForEach(job => job.StartJob());
                childJobs.ForEach(job => job.Wait());

                // Checked after the waits, so a cancelled transfer ends as cancelled instead of
                // reporting its children's failures.
                CancellationToken.ThrowIfCancellationRequested();

                // Any status other than Completed counts, a cancelled child included. Example: one
                // Failed child with an exception and one Cancelled child without one give that
                // exception as the inner one; with no exceptions, the inner exception is null.
                var failedJobs = childJobs.Where(job => job.Status != JobStatus.Completed).ToList();
                if (failedJobs.Any())
                {
                    var failure = failedJobs.Select(job => job.FailureReasonException).FirstOrDefault(e => e != null);
                    throw new InvalidOperationException(TransferLocalization.VolumeStreamReadersFailedExcepitonMessage, failure);
                }

                succeeded = true;
            }
            finally
            {
                // The machine drops its change logs only for a snapshot that made it into the
                // repository; a failed one keeps them so the next transfer sends those blocks.
                Phase = TransferPhase.DeletingSnapshot.ToString();
                // CancellationToken.None keeps the job's cancelled token out of the deletion call.
                // The volume list sent is the requested one, not the snapshot's.
                transferAgentClient.DeleteSnapshot(snapshotSetId, Request.TransferConfiguration.CleanSnapshotTimeout,
                    new DeleteSnapshotRequest { Success = succeeded, Volumes = new VolumeNameCollection(Request.VolumeNames) },
                    System.Threading.CancellationToken.None);
            }

            // Reached only when no exception escaped, so after a failure the phase stays at
            // DeletingSnapshot.
            Phase = TransferPhase.None.ToString();
        }

        private IChildBackgroundJob CreateVolumeTransferJob(TransferGroupItem groupItem, VolumeName volumeName, VolumeSnapshotInfo volumeSnapshotInfo)
        {
            var request = VolumeTransferJobRequestFactory.Create(groupItem);
            request.ParentBackgroundJob = this;
            // The child gets only the machine id from the shared parameters, not this request's id
            // list.
            request.AgentIds = new AgentIdsCollection { groupItem.Parameters.Agent.Id };
            request.TransferParameters = groupItem.Parameters;
            request.VolumeName = volumeName;
            request.VolumeSnapshotInfo = volumeSnapshotInfo;
            request.SnapshotSetId = groupItem.TakeSnapshotResponse.SnapshotSetId;
            request.IsBaseImage = Request.IsBaseImage;
            request.AgentMetadata = groupItem.AgentMetadata;
            // The child shares this job's cancellation token.
            request.CancellationToken = CancellationToken;

            // The cast throws if the builder returns a job that is not a child job.
            return (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(request);
        }

        private IProtectedAgent GetAgent()
        {
            IProtectedAgent agent;
            // Single throws unless AgentIds holds exactly one id; an id with no protected machine
            // throws the localized error instead.
            if (!AgentsProvider.ProtectedAgents.TryGetValue(Request.AgentIds.Single(), out agent))
            {
                throw new InvalidOperationException(TransferLocalization.TransferAgentIsNullExceptionMessage);
            }

            return agent;
        }

        private IRepository GetRepository()
        {
            // A missing storage configuration gives Guid.Empty, which the lookup below treats like
            // any other id.
            var repositoryId = Request.StorageConfiguration == null ? Guid.Empty : Request.StorageConfiguration.RepositoryId;
            // This branch returns without the null and mount checks that follow.
            if (repositoryId == TransferServiceConstants.CloudRepositoryId)
            {
                // A transfer to the cloud goes to the cloud repository, which only the repositories' indexer gives.
                return RepositoriesProvider.AllRepositories[repositoryId];
            }

            IRepository repository;
            // A key that is present with a null value fails the same way as a missing key.
            if (!RepositoriesProvider.AllRepositories.TryGetValue(repositoryId, out repository) || repository == null)
            {
                throw new InvalidOperationException(TransferLocalization.TransferRepositoryIsNullExceptionMessage);
            }

            // Only a Mounted repository is accepted; any other status fails the job before the
            // snapshot is taken.
            if (repository.Status != RepositoryStatus.Mounted)
            {
                throw new InvalidOperationException(SafeFormatter.Format(TransferLocalization.Culture, TransferLocalization.TheRepositoryIsNotMounted, repository.Name));
            }

            return repository;
        }
    }
}
