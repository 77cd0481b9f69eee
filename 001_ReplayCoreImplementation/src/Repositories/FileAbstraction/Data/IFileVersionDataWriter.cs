/*
 * Declares the normal data writer, which starts asynchronous writes of block ranges from a buffer
 * and can be flushed. Disposal comes from IFileVersionDataWriterBase.
 */
using System;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Implementation.DedupeVolumeManager;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Data
{
    public interface IFileVersionDataWriter : IFileVersionDataWriterBase
    {
        Task StartWrite(IBuffer<byte> data, ulong blockOffset, uint blockLength);

        /// <summary>
        /// Flush repeats the base member's signature, so one public method implements both.
        /// </summary>
        void Flush();
    }
}
