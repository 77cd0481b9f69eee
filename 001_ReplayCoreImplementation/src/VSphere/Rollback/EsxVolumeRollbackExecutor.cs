/*
 * Rolls back a single volume inside the virtual machine: it opens a volume reader-writer on the
 * target volume and lets the base class copy blocks into it. Changed blocks come from the VM's
 * volume change tracking, looked up through the volume's metadata and the stored change ID, when
 * the image's volume GUID matches the target; otherwise, or if the query throws, every block
 * allocated in the mounted image is copied.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Replay.Agent.Contracts.Rollback;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.VSphere.DiskVolumes;
using Replay.Logging;

namespace Replay.Core.Implementation.VSphere.Rollback
{
    /// <summary>
    ///     Executes rollback for the specified EsdVirtualMachine to a specified point in time
    /// </summary>
    public class EsxVolumeRollbackExecutor : EsxBaseRollbackExecutor
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Passed to the volume reader-writer and the metadata read, so cancellation from the
        /// runner reaches both.
        /// </summary>
        private readonly CancellationToken _cancellationToken;

        public EsxVolumeRollbackExecutor(
            VolumeRollbackSpecification spec, AgentDescriptor agentDescriptor, IEsxVirtualMachineClient virtualMachine,
            IRecoveryPointsProvider recoveryPointsProvider, CancellationToken cancellationToken)
            : base(spec, agentDescriptor, virtualMachine, recoveryPointsProvider)
        {
            _cancellationToken = cancellationToken;
        }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate",
            Justification = "Not a property")]
        public override ChildRollbackStatus GetRollbackStatus()
        {
            // Copies Status under the shared gateway and names the volume; the runner then
            // overwrites this copy's IsFinished and IsRunning with its own flags.
            lock (RollbackStatusGateway)
            {
                return new VolumeRollbackStatus
                {
                    Volume = RollbackSpecification.TargetAsVolumeName,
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
            using (var reader = VirtualMachine.CreateVolumeReaderWriter(
                RollbackSpecification.TargetAsVolumeName,
                _cancellationToken,
                false
                ))
            {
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
                // Compares volume GUIDs; when the image holds a different volume, every allocated
                // block is copied.
                if (Mount.VolumeImage.VolumeName.GuidName != RollbackSpecification.TargetAsVolumeName.GuidName)
                {
                    _logger.Warn("Source and target volumes aren't equal. Full rollback will be done.");
                    return Mount.GetAllocatedBlocks();
                }

                // The change query takes the volume's current metadata from the VM, not just its
                // name.
                var volume = VirtualMachine.ReadVolumeMetadata(RollbackSpecification.TargetAsVolumeName, _cancellationToken);

                // Query the block change map between the two saved checkpoint
                var bitmap =
                    VirtualMachine.GetVolumeChangedBlocks(volume, ChangeId) as Bitmap;

                return bitmap;
            }
            catch (Exception ex)
            {
                // Any failure here, the metadata read included, degrades to a full copy.
                _logger.WarnException(ex, "Can't define changed blocks. Full rollback will be done.");
                return Mount.GetAllocatedBlocks();
            }
        }
    }
}
