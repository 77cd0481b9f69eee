/*
 * Declares a snapshot contract with the same members as the O3E IO3EBasedVolumeSnapshot, but as a
 * distinct type in the Phantom namespace.
 */
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.Phantom
{
    public interface IO3EBasedVolumeSnapshot :
        IImplementationDependentVolumeSnapshot,
        ICustomMetadata
    {
        ulong TotalSize { get; }

        VolumeImageHeaderLight ReadHeaderLight();
        void WriteHeaderLight(VolumeImageHeaderLight volumeImageHeaderLight);
    }
}
