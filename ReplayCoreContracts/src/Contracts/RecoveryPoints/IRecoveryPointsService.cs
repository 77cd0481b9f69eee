namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Collections.Generic;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.RecoveryPoints.Checks;
    using Replay.Core.Contracts.RecoveryPoints.ExportJobs;

    /// <summary>
    /// Deletes, locks and checks recovery points.
    /// </summary>
    public interface IRecoveryPointsService
    {
        event EventHandler<AgentRecoveryPointsDeletedEventArgs> AgentRecoveryPointsDeleted;

        IBackgroundJob DeleteRecoveryPoints<T>(T request)
            where T : BackgroundJobRequest;

        IBackgroundJob DeleteAgentRecoveryPoints(Guid agentId);

        /// <summary>
        /// Deletes the recovery points of the agent that are not in O3E repositories.
        /// </summary>
        IBackgroundJob DeleteOldRecoveryPoints(Guid agentId);

        IBackgroundJob DeleteVolumeImages(DeleteVolumeImagesJobRequest deleteRequest);

        IBackgroundJob DeleteRecoveryPoints(AdHocDeleteRecoveryPointsRequest request);

        IBackgroundJob CheckAgentVolumeImages(CheckAgentRecoveryPointsJobRequest checkRequest);

        IBackgroundJob ExportVolumeImagesTree(ExportVolumeImagesTreeJobRequest request);

        /// <summary>
        /// Locks the images for their deletion; the deleter deletes them.
        /// </summary>
        IVolumeImageDeleter LockForDelete(IEnumerable<IVolumeImage> volumeImagesToDelete);

        IVolumeImageDeleter LockForDelete(IEnumerable<IRecoveryPoint> recoveryPointsToDelete);

        IVolumeImageDeleter LockForDelete(Guid agentId);

        IVolumeImageDeleter LockForDelete(Guid agentId, Guid repositoryId);

        RecoveryPointsCheckSettings GetRecoveryPointsCheckSettings();

        void SetRecoveryPointsCheckSettings(RecoveryPointsCheckSettings settings);
    }
}
