/*
 * Declares the O3E raw snapshot builder contract. It combines the generic raw builder and
 * custom-metadata contracts with a read-only IBitmap property for the snapshot.
 */
#region Namespaces

using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Repositories;

#endregion

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E
{
    public interface IO3EBasedVolumeSnapshotRawBuilder :
        IImplementationDependentVolumeSnapshotRawBuilder,
        ICustomMetadata
    {
        IBitmap SnapshotBitmap { get; }
    }
}
