/*
 * Lets the agent write a volume image straight into the repository: the transfer itself is handed
 * to the O3E builder, while metadata, commit and disposal come from the base class.
 */
namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.Phantom
{
    using Replay.Common.Contracts;
    using Replay.Core.Contracts.O3E.Phantom;
    using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
    using Replay.Core.Implementation.O3E.Phantom;

    /// <summary>
    /// A volume image that the agent writes into the (Phantom) O3E repository directly.
    /// </summary>
    public class O3EBasedVolumeSnapshotBuilderDirectToTarget : O3EBasedVolumeSnapshotBuilderBase, IImplementationDependentVolumeSnapshotBuilderDirectToTarget
    {
        public O3EBasedVolumeSnapshotBuilderDirectToTarget(IO3EVolumeSnapshotBuilderDirectToTarget volumeSnapshotBuilder) : base(volumeSnapshotBuilder) { }

        /// <summary>
        /// Builder throws ObjectDisposedException once this object is disposed; the cast is to the
        /// concrete builder class, so a builder of any other type throws InvalidCastException here.
        /// </summary>
        public void PerformDirectToTargetTransfer(ProgressCallbackWithStage progress)
        {
            ((O3EVolumeSnapshotBuilderDirectToTarget)Builder).PerformDirectToTargetTransfer(progress);
        }
    }
}
