using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage.Quota;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Contracts.Rollback
{
    /// <summary>
    /// Restores recovery points to the volumes or disks of machines: to a protected machine, to a
    /// machine booted from a recovery console, or as an instant restore.
    /// </summary>
    public interface IRollbackService
    {
        /// <summary>
        /// Checks the request and queues the restore job. Returns the id of the job.
        /// </summary>
        Guid StartRollback(RollbackJobRequest request);

        /// <summary>
        /// The client of the machine that the restore writes to.
        /// </summary>
        IAgentClient GetAgentClient(RollbackTarget target);

        /// <summary>
        /// Plans the partitions that a restore with automatic partitioning creates on the target's
        /// disks.
        /// </summary>
        PartitionPlanResult GeneratePartitionPlan(AutoPartitionRequest request, Guid jobId);

        /// <summary>
        /// Shrinks the writable capacity of a volume image so that it fits a smaller partition.
        /// </summary>
        void ShrinkVolumeForRollback(IVolumeImage volumeImage, ulong allowedSpaceReduction, string baseMountPointPath, out ulong actualReclaimedSpace, out ulong newWritableCapacity, C5.KeyValuePair<bool, QuotaState> quotaState, bool requiresShrinkAbilityCheck, Action<ulong> progressCallback);
    }
}
