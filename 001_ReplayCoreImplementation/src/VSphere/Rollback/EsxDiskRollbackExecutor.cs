/*
 * Rolls back a whole virtual disk: it opens a disk reader-writer on the target disk, records the
 * volume name that reader reports, and lets the base class copy blocks into it. Changed blocks
 * come from the VM's disk change tracking against the stored change ID when the image's volume
 * GUID matches the target; otherwise, or when the query throws, every block allocated in the
 * mounted image is copied.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Replay.Agent.Contracts.Rollback;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.VSphere.DiskVolumes;
using Replay.Logging;

namespace Replay.Core.Implementation.VSphere.Rollback
{
    /// <summary>
    ///     Executes rollback for the specified EsdVirtualMachine to a specified point in time
    /// </summary>
    public class EsxDiskRollbackExecutor : EsxBaseRollbackExecutor
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Passed to the disk reader-writer, so the runner's Cancel reaches the open device.
        /// </summary>
        private readonly CancellationToken _cancellationToken;

        public EsxDiskRollbackExecutor(
            DiskRollbackSpecification spec, AgentDescriptor agentDescriptor, IEsxVirtualMachineClient virtualMachine,
            IRecoveryPointsProvider recoveryPointsProvider, CancellationToken cancellationToken)
            : base(spec, agentDescriptor, virtualMachine, recoveryPointsProvider)
        {
            _cancellationToken = cancellationToken;
        }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate",
            Justification = "Not a property")]
        public override ChildRollbackStatus GetRollbackStatus()
        {
            // Copies Status under the base class's gateway so the finish flags are read as one
            // pair; the copy names the disk instead of a volume.
            lock (RollbackStatusGateway)
            {
                return new DiskRollbackStatus
                {
                    Disk = RollbackSpecification.TargetDiskName,
                    IsFinished = Status.IsFinished,
                    IsRunning = Status.IsRunning,
                    TotalBytesToRestore = Status.TotalBytesToRestore,
                    BytesRestoredSoFar = Status.BytesRestoredSoFar,
                    FailureReason = Status.FailureReason
                };
            }
        }

        protected override void RestoreSnapshotWithChangedRecords()
        {
            using (IEsxVirtualDiskReaderWriter reader = VirtualMachine.CreateDiskReaderWriter(
                RollbackSpecification.TargetDiskName,
                _cancellationToken,
                false
                ))
            {
                // Must happen before the restore, because GetChangedBlocks compares the image's
                // volume GUID with this name; if it stays null, a full rollback follows.
                RollbackSpecification.TargetAsVolumeName = reader.DiskAsVolumeName;

                RestoreSnapshotWithChangedRecordsInternal(reader);
            }
        }

        /// <summary>
        ///     Get the changed blocks since the last replay point
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification =
                "We need to catch all")]
        protected override IBitmap GetChangedBlocks()
        {
            try
            {
                // Any mismatch, including a reader that reported no volume name, falls back to
                // every allocated block in the image.
                if (RollbackSpecification.TargetAsVolumeName == null ||
                    Mount.VolumeImage.VolumeName.GuidName != RollbackSpecification.TargetAsVolumeName.GuidName)
                {
                    _logger.Warn("Source and target disks aren't equal. Full rollback will be done.");
                    return Mount.GetAllocatedBlocks();
                }

                // Query the block change map between the two saved checkpoint
                var bitmap = VirtualMachine.GetDiskChangedBlocks(
                    RollbackSpecification.TargetDiskName,
                    ChangeId
                    ) as Bitmap;

                return bitmap;
            }
            catch (Exception ex)
            {
                // A failing change-tracking query also degrades to a full copy instead of failing
                // the rollback.
                _logger.WarnException(ex, "Can't define changed blocks. Full rollback will be done.");
                return Mount.GetAllocatedBlocks();
            }
        }
    }
}
