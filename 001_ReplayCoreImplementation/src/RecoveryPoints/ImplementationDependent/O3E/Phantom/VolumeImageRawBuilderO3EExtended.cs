/*
 * Adds WrittenBlocks to the raw volume image builder, which exposes the bitmap of the underlying
 * O3E snapshot raw builder.
 */
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent.O3E.Phantom;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.Phantom
{
    public class VolumeImageRawBuilderO3EExtended : VolumeImageRawBuilder, IVolumeImageRawBuilderO3EExtended
    {
        public VolumeImageRawBuilderO3EExtended(IRecoveryPointsStorage recoveryPointsStorage, VolumeImageBuilderParameters parameters, AgentAssociation agentAssociation, IImplementationDependentVolumeSnapshotBuilder volumeSnapshotRawBuilder, IVolumeImageFactory volumeImageFactory)
            : base(recoveryPointsStorage, parameters, agentAssociation, volumeSnapshotRawBuilder, volumeImageFactory)
        {
        }

        public IBitmap WrittenBlocks
        {
            get
            {
                // The cast runs on every read and throws InvalidCastException if the raw snapshot
                // builder is not O3E-based.
                return ((IO3EBasedVolumeSnapshotRawBuilder) RawSnapshotBuilder).SnapshotBitmap;
            }
        }
    }
}
