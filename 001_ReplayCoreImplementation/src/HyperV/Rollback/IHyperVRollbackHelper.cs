/*
 * Declares the Hyper-V side of rollback. It converts a general StartRollbackRequest into a
 * HyperVStartRollbackRequest and shuts down or powers on with protection paused or resumed. It
 * also checks pause success per device and builds failed volume and disk statuses.
 */
using Replay.Agent.Contracts.HyperV.Rollback;
using Replay.Agent.Contracts.Rollback;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Core.Implementation.HyperV.Rollback
{
    public interface IHyperVRollbackHelper
    {
        HyperVStartRollbackRequest ToHyperVRollbackRequest(StartRollbackRequest rollbackRequest);

        void ShutdownAndPauseProtection();

        void PowerOnAndResumeProtection();

        bool IsPauseProtectionSucceeded(string deviceGuidName);

        /// <summary>
        /// Both failed-status builders take the target as a typed name object and the source only
        /// as a plain string.
        /// </summary>
        VolumeRollbackStatus GetRollbackVolumeFailedStatus(VolumeName volumeName, string sourceVolumeName);

        DiskRollbackStatus GetRollbackDiskFailedStatus(DiskName diskName, string sourceDiskName);
    }
}
