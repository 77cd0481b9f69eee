/*
 * Runs as a cancelable background job, with progress counted in bytes, that asks one agent on the
 * slave core to delete the requested volume images and then blocks in the base class's waiting
 * loop until that work ends; only the request's first agent id is used.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Replication.Jobs;
using Replay.Core.Implementation.BackgroundJobs;

namespace Replay.Core.Implementation.Replication.Jobs
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It's correct.")]
    [BackgroundJobStaticInfo(BackgroundJobType.ReplicationDeleteVolumeImages, IsCancelable = true, JobProgressUnitName = "bytes")]
    public sealed class ReplicationDeleteVolumeImagesJob : ChildReplicationEchoedJob, IReplicationDeleteVolumeImagesJob
    {
        public ReplicationDeleteVolumeImagesJob(ReplicationDeleteVolumeImagesJobRequest request) : base(request)
        {
            Summary = ReplicationLocalization.SynchronizationRecoveryPoints;
        }

        /// <summary>
        /// Narrows the base request to this job's request type; the constructor only accepts that
        /// type, so the cast holds.
        /// </summary>
        public new ReplicationDeleteVolumeImagesJobRequest Request
        {
            get { return (ReplicationDeleteVolumeImagesJobRequest)base.Request; }
        }

        protected override System.Action JobActionInternal
        {
            get { return DoJob; }
        }

        /// <summary>
        /// No setup is needed here; all work happens in DoJob.
        /// </summary>
        protected override void InitializeJobInternal()
        {
        }

        private void DoJob()
        {
            Logger.Debug("Replication delete volume images job '{0}' has started.", Id);

            Phase = ReplicationLocalization.DeletingVolumeImages;
            // First throws if AgentIds is empty, so the deletion is never started.
            var slaveAgent = GetAgent(Request.SlaveCoreId, Request.AgentIds.First());

            slaveAgent.StartVolumeImagesDeletion(Request.VolumeImagesToDelete, Id);

            DoWaitingLoop();

            Logger.Debug("Replication delete volume images job '{0}' has finished successfully.", Id);
        }
    }
}
