using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Reads the data of one file version (volume image) of a repository, block by block.
    /// </summary>
    public interface IFileVersionReader : IDisposable
    {
        /// <summary> Gets the offset past the last block of the file version. </summary>
        ulong MaxBlockOffset { get; }

        /// <summary> Splits a byte range into (offset, length) pieces that each map to one read of the repository. </summary>
        IEnumerable<Tuple<ulong, uint>> ChunkIop(ulong byteOffset, uint byteLength);

        /// <summary> Gets the bitmap of the blocks that hold data. </summary>
        IBitmap GetAllocatedBlocks();

        /// <summary> Starts reading the byte range into the buffer. </summary>
        Task StartRead(IBuffer<byte> dataBuffer, ulong byteOffset, uint byteLength);
    }
}
