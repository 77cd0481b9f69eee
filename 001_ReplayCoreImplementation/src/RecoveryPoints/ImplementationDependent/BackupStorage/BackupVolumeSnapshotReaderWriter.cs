/*
 * Translates byte-addressed reads and writes on a backup-based snapshot into whole-block calls on
 * a backup file reader-writer, using 8192-byte blocks. Aligned requests go straight to the reader.
 * Unaligned ones go through a record buffer borrowed from the repository's buffer service: reads
 * copy the needed slice out of it, and writes do a read-modify-write of the edge blocks. The
 * instance owns the reader and disposes it in Dispose.
 */
namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    using global::Replay.Common.Containers.Contracts.Buffers;
    using global::Replay.Common.Containers.Contracts.Collections;
    using global::Replay.Common.Containers.Implementation.Buffers;
    using global::Replay.Core.Contracts.BackupStorage;
    using global::Replay.Core.Implementation.Repositories;

    internal class BackupVolumeSnapshotReaderWriter : IBackupVolumeSnapshotReaderWriter
    {
        /// <summary>
        /// Block size in bytes for every offset and length conversion; requests whose offset and
        /// length are multiples of it take the direct path.
        /// </summary>
        private const uint BlockSize = 8192;

        private readonly BackupBasedVolumeSnapshot _volumeSnapshot;
        private readonly IBackupRepository _repository;
        private IBackupFileReaderWriter _reader;

        public BackupVolumeSnapshotReaderWriter(IBackupBasedVolumeSnapshot backupBasedVolumeSnapshot, IBackupFileReaderWriter reader)
        {
            _volumeSnapshot = (BackupBasedVolumeSnapshot)backupBasedVolumeSnapshot;
            _repository = _volumeSnapshot.Repository;
            _reader = reader;
        }

        public void Read(IBuffer buffer, ulong offset, uint length)
        {
            throw new NotImplementedException();
        }

        public void Read(IBuffer<byte> dataBuffer, ulong byteOffset, uint byteLength)
        {
            if (dataBuffer == null)
            {
                throw new ArgumentNullException("dataBuffer");
            }

            if (byteLength == 0)
            {
                throw new ArgumentOutOfRangeException("byteLength", byteLength, RepositoriesLocalization.ByteLengthMustBeGreaterThanZero);
            }

            // Aligned case: a byte offset of 16384 and a length of 8192 read block 2, one block,
            // straight into the caller's buffer.
            if (byteOffset % BlockSize == 0 && byteLength % BlockSize == 0)
            {
                ReadInternal(dataBuffer, byteOffset / BlockSize, byteLength / BlockSize);
                return;
            }

            // Unaligned case: an offset of 4096 and a length of 8192 give blockOffset 0 and
            // blockLength 2. Both blocks are read into the record buffer, and 8192 bytes are
            // copied out from offset 4096 of it.
            var blockOffset = ByteOffsetToBlockOffset(byteOffset);
            var blockLength = ByteLengthToBlockLength(byteOffset, byteLength);
            var recordBuffer = _repository.BufferService.GetRecordDataBuffer(typeof(BackupVolumeSnapshotReaderWriter));

            // The record buffer is released even when the read fails. Read never disposes the
            // caller's buffer.
            try
            {
                ReadInternal(recordBuffer, blockOffset, blockLength);

                var offsetInBuffer = (uint)(byteOffset - (blockOffset * BlockSize));
                recordBuffer.CopyTo<byte, byte>(byteLength, offsetInBuffer, dataBuffer, 0);
            }
            finally
            {
                ((IDisposable)recordBuffer).Dispose();
            }
        }

        /// <summary>
        /// Write takes ownership of dataBuffer. It is disposed after the write on the aligned path
        /// and in the finally block on the unaligned path, so callers must not reuse it.
        /// </summary>
        public void Write(IBuffer<byte> dataBuffer, ulong byteOffset, uint byteLength)
        {
            if (dataBuffer == null)
            {
                throw new ArgumentNullException("dataBuffer");
            }

            if (byteLength == 0)
            {
                throw new ArgumentOutOfRangeException("byteLength", byteLength, RepositoriesLocalization.ByteLengthMustBeGreaterThanZero);
            }

            if (byteOffset % BlockSize == 0 && byteLength % BlockSize == 0)
            {
                WriteInternal(dataBuffer, byteOffset / BlockSize, byteLength / BlockSize);
                ((IDisposable)dataBuffer).Dispose();
                return;
            }

            var blockOffset = ByteOffsetToBlockOffset(byteOffset);
            var blockLength = ByteLengthToBlockLength(byteOffset, byteLength);
            var recordBuffer = _repository.BufferService.GetRecordDataBuffer(typeof(BackupVolumeSnapshotReaderWriter));

            try
            {
                // Partial first and last blocks are filled from storage first, so bytes outside
                // the caller's range are written back unchanged. For example, offset 10000 and
                // length 5000 give block 1 alone. Its start is unaligned, so it is read; its end
                // at 15000 is unaligned too, but that block was already read. The 5000 bytes then
                // go in at 1808, and block 1 is written.
                var isFirstBlockRead = false;

                if (byteOffset % BlockSize != 0)
                {
                    ReadInternal(recordBuffer, blockOffset, 1);
                    isFirstBlockRead = true;
                }

                if ((byteOffset + byteLength) % BlockSize != 0)
                {
                    if (blockLength > 1 || !isFirstBlockRead)
                    {
                        // The last block sits at (blockLength - 1) * BlockSize in the record
                        // buffer, so a subset view of that one block receives it without touching
                        // the first block.
                        var lastBlockOffsetInBuffer = (blockLength - 1) * BlockSize;

                        using (var lastBlockBuffer = new SubsetBuffer<byte>(recordBuffer, lastBlockOffsetInBuffer, BlockSize, false))
                        {
                            ReadInternal(lastBlockBuffer, blockOffset + blockLength - 1, 1);
                        }
                    }
                }

                dataBuffer.CopyTo<byte, byte>(byteLength, 0, recordBuffer, (uint)(byteOffset % BlockSize));
                WriteInternal(recordBuffer, blockOffset, blockLength);
            }
            finally
            {
                ((IDisposable)recordBuffer).Dispose();
                ((IDisposable)dataBuffer).Dispose();
            }
        }

        public void Flush()
        {
            _reader.Flush();
        }

        public IBitmap GetAllocatedBlocks()
        {
            return _reader.GetAllocatedBlocks();
        }

        public ulong GetMaxBlockOffset()
        {
            return _volumeSnapshot.GetMaxBlockOffset();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "byte", Justification = "That is a stupid rule; I am this close to disabling it")]
        protected static ulong ByteOffsetToBlockOffset(ulong byteOffset)
        {
            return byteOffset / BlockSize;
        }

        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "byte", Justification = "That is a stupid rule; I am this close to disabling it")]
        protected static uint ByteLengthToBlockLength(ulong byteOffset, uint byteLength)
        {
            var blockOffset = ByteOffsetToBlockOffset(byteOffset);

            // Rounds the end of the range up to a whole block and subtracts the first block. For
            // offset 8000 and length 400 the range ends at 8400, and (8400 + 8191) / 8192 = 2,
            // minus block 0, gives 2 blocks.
            return (uint)(((byteOffset + byteLength + BlockSize - 1) / BlockSize) - blockOffset);
        }

        private void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                // Clearing the field makes a second Dispose do nothing.
                if (_reader != null)
                {
                    _reader.Dispose();
                    _reader = null;
                }
            }
        }

        private void ReadInternal(IBuffer<byte> dataBuffer, ulong blockOffset, uint blockLength)
        {
            if (dataBuffer == null)
            {
                return;
            }

            // Requests longer than one pooled buffer's record count are refused, which also bounds
            // the unaligned paths that go through the record buffer.
            if (blockLength > _repository.BufferService.RecordsPerBuffer)
            {
                throw new ArgumentOutOfRangeException("blockLength", blockLength, RepositoriesLocalization.ReadOperationExceedsMaximumBlockLength);
            }

            _reader.ReadData(blockOffset, blockLength, dataBuffer);
        }

        private void WriteInternal(IBuffer<byte> dataBuffer, ulong blockOffset, uint blockLength)
        {
            if (dataBuffer == null)
            {
                return;
            }

            if (blockLength > _repository.BufferService.RecordsPerBuffer)
            {
                throw new ArgumentOutOfRangeException("blockLength", blockLength, RepositoriesLocalization.WriteOperationExceedsMaximumBlockLength);
            }

            _reader.WriteData(blockOffset, blockLength, dataBuffer);
        }
    }
}
