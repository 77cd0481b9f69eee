/*
 * Exposes a snapshot reader-writer through the writable mount interface. Reads and writes take
 * byte offsets and run as thread-pool tasks over the synchronous Read and Write. Chunking follows
 * IopChunker's fixed 8192-byte-block rules. Flush and Dispose pass straight through, and the mount
 * owns the reader-writer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E
{
    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "Why not?")]
    public sealed class O3EBasedWritableMount : IImplementationDependentWritableMount
    {
        private readonly IO3EVolumeSnapshotReaderWriter _readerWriter;

        public O3EBasedWritableMount(IO3EVolumeSnapshotReaderWriter readerWriter)
        {
            _readerWriter = readerWriter;
        }

        public ulong MaxBlockOffset => _readerWriter.GetMaxBlockOffset();

        public IEnumerable<Tuple<ulong, uint>> ChunkIop(ulong byteOffset, uint byteLength)
        {
            return IopChunker.ChunkIop(byteOffset, byteLength);
        }

        public IBitmap GetAllocatedBlocks()
        {
            return _readerWriter.GetAllocatedBlocks();
        }

        /// <summary>
        /// The read buffer stays with the caller; only StartWrite disposes its buffer.
        /// </summary>
        public Task StartRead(IBuffer<byte> dataBuffer, ulong byteOffset, uint byteLength)
        {
            return Task.Factory.StartNew(() => _readerWriter.Read(dataBuffer, byteOffset, byteLength));
        }

        /// <summary>
        /// The continuation runs on the thread that completes the write. It disposes the buffer
        /// whether or not the write threw, then calls PropagateExceptions on the finished write
        /// task.
        /// </summary>
        public Task StartWrite(IBuffer<byte> dataBuffer, ulong byteOffset, uint byteLength)
        {
            return Task.Factory.StartNew(() => _readerWriter.Write(dataBuffer, byteOffset, byteLength))
                               .ContinueWith(antecedent =>
                                             {
                                                 dataBuffer.Dispose();
                                                 antecedent.PropagateExceptions();
                                             }, TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>
        /// Synchronous: runs on the calling thread and returns when the reader-writer's Flush
        /// returns.
        /// </summary>
        public void Flush()
        {
            _readerWriter.Flush();
        }

        public void Dispose()
        {
            _readerWriter.Dispose();
        }
    }
}
