namespace Replay.Core.Contracts.RecoveryPoints.ImplementationDependent
{
    using System;
    using System.Threading.Tasks;
    using Replay.Common.Containers.Contracts.Buffers;

    /// <summary>
    /// Builds a volume snapshot from the blocks of the volume.
    /// </summary>
    public interface IImplementationDependentVolumeSnapshotBuilder : IImplementationDependentVolumeSnapshotBuilderBase
    {
        Task StartWrite(IBuffer<byte> data, ulong blockOffset, uint blockLength);
    }
}
