namespace Replay.Core.Contracts.RecoveryPoints.ImplementationDependent
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Replay.Common.Containers.Contracts.Buffers;
    using Replay.Common.Containers.Contracts.Collections;

    /// <summary>
    /// Reads the blocks of a volume snapshot as the volume held them.
    /// </summary>
    public interface IImplementationDependentReadOnlyMount : IDisposable
    {
        ulong MaxBlockOffset { get; }

        /// <summary>
        /// Splits a byte range into pieces that each can be read at once, as (offset, length) pairs.
        /// </summary>
        IEnumerable<Tuple<ulong, uint>> ChunkIop(ulong byteOffset, uint byteLength);

        IBitmap GetAllocatedBlocks();

        Task StartRead(IBuffer<byte> dataBuffer, ulong byteOffset, uint byteLength);
    }
}
