/*
 * Exposes an archived volume snapshot as a read-only mount by handing every block query and read
 * to the one reader-writer it owns. Reads run on the task pool, chunking uses the shared chunker's
 * defaults, and disposal disposes the reader-writer exactly once.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage
{
    /// <summary>
    /// Read-only mount of an archived volume snapshot; it owns the reader and disposes it.
    /// </summary>
    public class BackupBasedReadOnlyMount : IImplementationDependentReadOnlyMount
    {
        private readonly IBackupVolumeSnapshotReaderWriter _readerWriter;

        /// <summary>
        /// Stays 0 until the first Dispose and 1 after it; it is an int so that
        /// Interlocked.Exchange can flip it atomically.
        /// </summary>
        private int _disposed;

        public BackupBasedReadOnlyMount(IBackupVolumeSnapshotReaderWriter readerWriter)
        {
            if (readerWriter == null)
            {
                throw new ArgumentNullException("readerWriter");
            }

            _readerWriter = readerWriter;
        }

        public ulong MaxBlockOffset
        {
            get { return _readerWriter.GetMaxBlockOffset(); }
        }

        /// <summary>
        /// Lets the writable subclass send its writes and flushes through the same reader-writer
        /// that serves the reads.
        /// </summary>
        protected IBackupVolumeSnapshotReaderWriter ReaderWriter
        {
            get { return _readerWriter; }
        }

        public IEnumerable<Tuple<ulong, uint>> ChunkIop(ulong byteOffset, uint byteLength)
        {
            return IopChunker.ChunkIop(byteOffset, byteLength);
        }

        public IBitmap GetAllocatedBlocks()
        {
            return _readerWriter.GetAllocatedBlocks();
        }

        public Task StartRead(IBuffer<byte> dataBuffer, ulong byteOffset, uint byteLength)
        {
            // Read runs synchronously on a pool thread, so anything it throws surfaces as a fault
            // of the returned task rather than from this call.
            return Task.Factory.StartNew(() => _readerWriter.Read(dataBuffer, byteOffset, byteLength));
        }

        public void Dispose()
        {
            // Exchange returns the previous value, so only the first of repeated or concurrent
            // Dispose calls sees 0 and disposes the reader-writer; every later call does nothing.
            if (System.Threading.Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _readerWriter.Dispose();
            }
        }
    }
}
