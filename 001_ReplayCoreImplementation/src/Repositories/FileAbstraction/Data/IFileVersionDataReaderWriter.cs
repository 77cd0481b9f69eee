/*
 * Declares one object that both writes and reads a file version's blocks. It uses the same block
 * offsets, lengths and allocation bitmap as the separate reader and writer, but unlike them it
 * does not extend IDisposable.
 */
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Data
{
    public interface IFileVersionDataReaderWriter
    {
        ulong MaxBlockOffset { get; }

        Task StartWrite(IBuffer<byte> data, ulong blockOffset, uint blockLength);

        /// <summary>
        /// Flush is synchronous and separate from the tasks that StartWrite returns.
        /// </summary>
        void Flush();

        IBitmap GetAllocatedBlocks();

        Task StartRead(IBuffer<byte> dataBuffer, ulong blockOffset, uint blockLength);
    }
}
