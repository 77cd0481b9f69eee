namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Replay.Common.Containers.Contracts.Buffers;

    /// <summary>
    /// Reads a volume image as the volume held it.
    /// </summary>
    public interface IVolumeImageReadOnlyMount : IVolumeImageMount
    {
        IEnumerable<Tuple<ulong, uint>> ChunkIop(ulong byteOffset, uint byteLength);

        Task StartRead(IBuffer<byte> dataBuffer, ulong byteOffset, uint byteLength);
    }
}
