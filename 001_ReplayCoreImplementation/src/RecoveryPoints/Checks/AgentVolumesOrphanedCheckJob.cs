/*
 * A child background job for exactly one agent that collects the orphaned volume images of the
 * recovery points in the agent's current repository. When there are none it ends quietly. In
 * report mode it fails with their count and names. In delete mode it locks them for deletion
 * through the recovery points service, waits for the deletion and reports progress in deleted
 * bytes.
 */
using System;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Checks;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.RecoveryPoints.Checks
{
    /// <summary>
    /// Looks for the orphaned volume images of an agent in its repository (images whose chain lost its base, with
    /// the images built on them) and either reports them or, when asked to, deletes them the way the repository
    /// deletes any volume image.
    /// </summary>
    [BackgroundJobStaticInfo(
        BackgroundJobType.AgentVolumesOrphanedCheck,
        JobProgressUnitName = "bytes",
        IsCancelable = true)]
    public sealed class AgentVolumesOrphanedCheckJob : ChildBackgroundJob, IAgentVolumesCheckJob
    {
        public AgentVolumesOrphanedCheckJob(AgentVolumesOrphanedCheckJobRequest request)
            : base(request)
        {
        }

        public new AgentVolumesOrphanedCheckJobRequest Request => (AgentVolumesOrphanedCheckJobRequest)base.Request;

        [ExternalDependency]
        public IAgentNameSelector AgentNameSelector { get; set; }

        [ExternalDependency]
        public IAgentsRecoveryPointsProvider AgentsRecoveryPointsProvider { get; set; }

        [ExternalDependency]
        public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

        [ExternalDependency]
        public IRecoveryPointsService RecoveryPointsService { get; set; }

        protected override Action JobActionInternal => DoJobInternal;

        protected override void InitializeJobInternal()
        {
            // Single throws unless the request holds exactly one agent id, so a request for
            // several agents fails here.
            Summary = SafeFormatter.Format(
                RecoveryPointsLocalization.Culture,
                RecoveryPointsLocalization.LookingForOrphanedVolumeImages,
                AgentNameSelector.SelectAgentDisplayName(Request.AgentIds.Single()));
        }

        private void DoJobInternal()
        {
            var agentId = Request.AgentIds.Single();
            // Only recovery points in the agent's current repository are searched; points left in
            // another repository are not checked.
            var repositoryId = AgentsRecoveryPointsProvider.GetAgentRepository(agentId).Id;
            // The same image can be orphaned in several recovery points, so Distinct keeps one
            // entry per image before counting.
            var orphanedImages = RecoveryPointsProvider.QueryRecoveryPoints(agentId).Values
                .Where(x => x.RepositoryId == repositoryId)
                .SelectMany(x => x.GetOrphanVolumeImages())
                .Distinct()
                .ToList();

            if (!orphanedImages.Any())
            {
                return;
            }

            if (!Request.DeleteOrphaned)
            {
                // In report mode, finding orphans fails the job, and the message lists every image
                // found.
                throw new RecoveryPointCheckException(SafeFormatter.Format(
                    RecoveryPointsLocalization.Culture,
                    RecoveryPointsLocalization.OrphanedVolumeImagesFound,
                    orphanedImages.Count,
                    string.Join(", ", orphanedImages.Select(x => x.DisplayName))));
            }

            Phase = RecoveryPointsLocalization.DeletingVolumeImagesPhase;
            // Work is the total size of the images: 100 and 300 bytes give 400, and the deleter's
            // callback sets Progress to the bytes deleted so far.
            TotalWork = orphanedImages.Aggregate<IVolumeImage, ulong>(0, (total, image) => total + image.Size);
            using (var volumeImageDeleter = RecoveryPointsService.LockForDelete(orphanedImages))
            {
                // Wait blocks the job until the deletion finishes; leaving the using block then
                // disposes the deleter returned by LockForDelete.
                volumeImageDeleter.StartDelete(CancellationToken, deletedBytes => Progress = deletedBytes).Wait();
            }
        }
    }
}
