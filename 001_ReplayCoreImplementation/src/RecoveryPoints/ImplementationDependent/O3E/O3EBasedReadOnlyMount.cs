/*
 * Exposes a snapshot reader through the read-only mount interface. Reads are started as
 * thread-pool tasks over the reader's synchronous Read, and IOP chunking uses IopChunker's fixed
 * 8192-byte-block rules. Disposing the mount disposes the reader, so the mount owns it from
 * construction on.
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
    public sealed class O3EBasedReadOnlyMount : IImplementationDependentReadOnlyMount
    {
        private readonly IO3EVolumeSnapshotReader _reader;

        public O3EBasedReadOnlyMount(IO3EVolumeSnapshotReader reader)
        {
            _reader = reader;
        }

        public ulong MaxBlockOffset => _reader.GetMaxBlockOffset();

        public IEnumerable<Tuple<ulong, uint>> ChunkIop(ulong byteOffset, uint byteLength)
        {
            return IopChunker.ChunkIop(byteOffset, byteLength);
        }

        public IBitmap GetAllocatedBlocks()
        {
            return _reader.GetAllocatedBlocks();
        }

        /// <summary>
        /// The task completes when Read returns. The buffer is not disposed here, so the caller
        /// keeps ownership of it.
        /// </summary>
        public Task StartRead(IBuffer<byte> dataBuffer, ulong byteOffset, uint byteLength)
        {
            return Task.Factory.StartNew(() => _reader.Read(dataBuffer, byteOffset, byteLength));
        }

        public void Dispose()
        {
            _reader.Dispose();
        }
    }
}
