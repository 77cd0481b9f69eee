using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts.Storage;

namespace Replay.Common.Contracts.VolumesAndDisksWorker
{
    /// <summary>
    /// A volume whose bytes a worker reads (a mounted volume image): reads are split into the chunks the source reads
    /// in one go, then started one chunk at a time.
    /// </summary>
    public interface ISourceVolume : IDisposable
    {
        IVolumeMetadata Metadata { get; }

        /// <summary>The (offset, length) chunks a read of the range is made of.</summary>
        IEnumerable<Tuple<ulong, uint>> ChunkIop(ulong byteOffset, uint byteLength);

        /// <summary>Starts reading the range (one chunk) into the buffer.</summary>
        Task StartRead(IBuffer<byte> dataBuffer, ulong byteOffset, uint byteLength);
    }
}
