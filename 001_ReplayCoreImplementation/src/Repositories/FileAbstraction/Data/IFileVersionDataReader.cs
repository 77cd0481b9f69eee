/*
 * Declares block-addressed reading of a file version's data. A caller can ask for the highest
 * block offset and for a bitmap of which blocks hold data, then start asynchronous reads of block
 * ranges into a buffer it supplies. Disposing the reader ends it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Common.Containers.Contracts;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Implementation.DedupeVolumeManager;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Data
{
    public interface IFileVersionDataReader : IDisposable
    {
        ulong MaxBlockOffset { get; }

        /// <summary>
        /// A caller can check this bitmap before starting reads of block ranges.
        /// </summary>
        IBitmap GetAllocatedBlocks();

        /// <summary>
        /// Starts reading blockLength blocks from blockOffset into the data buffer.
        /// </summary>
        System.Threading.Tasks.Task StartRead(IBuffer<byte> dataBuffer, ulong blockOffset, uint blockLength);
    }
}
