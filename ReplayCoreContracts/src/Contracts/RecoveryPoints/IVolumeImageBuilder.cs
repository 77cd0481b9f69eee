namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Threading.Tasks;
    using Replay.Common.Containers.Contracts.Buffers;

    /// <summary>
    /// Builds a new volume image from the blocks of the volume.
    /// </summary>
    public interface IVolumeImageBuilder : IVolumeImageBuilderBase
    {
        Task StartWrite(IBuffer<byte> data, ulong blockOffset, uint blockLength);
    }
}
