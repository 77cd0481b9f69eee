/*
 * Stores a file version's block-to-record map in an RPFS file: a 4096-byte header, then fixed
 * 8-byte entries addressed by block offset. Create writes the header of a new file. Open reads the
 * header back, rejects a file without the magic value and returns the incremental or base subclass
 * chosen by the header flag; that reader then owns the file. Every entry access goes through
 * ReadEntries or WriteEntries, which place entry n at byte HeaderSize + n * 8 under one lock;
 * after Dispose, any access throws ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Implementation.RecoveryPoints.Checks;
using Replay.Core.Implementation.RecoveryPoints.Checks.ReferenceCounting;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Indexes
{
    /// <summary>
    /// The index of a file version in its RPFS file: a header, then one 8-byte record id for each
    /// 8192-byte block of the volume, in block order (0 for a block the version never wrote). The
    /// header holds a magic number, whether the version is incremental (its unwritten blocks come
    /// from older versions) and the number of entries.
    /// </summary>
    public class FileVersionIndexReaderWriter : IFileVersionIndexReaderWriter
    {
        /// <summary>
        /// Bytes before the first entry; the entries start on a page.
        /// </summary>
        public const uint HeaderSize = 4096;

        /// <summary>
        /// Bytes of volume data covered by one entry; EntriesFor divides by it.
        /// </summary>
        public const ulong BlockSize = 8192;

        /// <summary>
        /// Must appear at header byte 0; Open rejects any file whose first four bytes differ.
        /// </summary>
        private const uint Magic = 0x31584449;
        private const uint EntrySize = sizeof(ulong);
        /// <summary>
        /// Bulk enumeration and erasure touch at most 8192 entries, or 65536 bytes, per file
        /// access, so memory stays bounded however large the index is.
        /// </summary>
        private const uint EntriesPerChunk = 8192;

        /// <summary>
        /// Serializes file reads, writes, flushes and disposal, so _file cannot be closed and set
        /// to null in the middle of an access.
        /// </summary>
        private readonly object _lock = new object();
        private IRpfsFile _file;

        protected FileVersionIndexReaderWriter(IRpfsFile file, ulong capacity)
        {
            _file = file;
            Capacity = capacity;
        }

        /// <summary>
        /// The number of entries (block slots) of the index.
        /// </summary>
        public ulong Capacity { get; }

        /// <summary>
        /// An empty index reports 0, the same as an index of one entry.
        /// </summary>
        public ulong MaxBlockOffset => Capacity == 0 ? 0 : Capacity - 1;

        /// <summary>
        /// The number of index entries for a volume of the given bytes (its blocks, rounded up).
        /// </summary>
        public static ulong EntriesFor(ulong totalCapacity)
        {
            // Rounds up so that a partial last block still gets a slot: 20000 bytes gives (20000 +
            // 8191) / 8192 = 3 entries, while 16384 bytes gives exactly 2.
            return (totalCapacity + BlockSize - 1) / BlockSize;
        }

        /// <summary>
        /// Creates the RPFS file of an empty index and returns its id.
        /// </summary>
        public static ulong Create(IRecoveryPointFileSystem fileSystem, ulong capacity, bool incremental)
        {
            // The file is sized up front for the header plus every entry, for example 4096 + 3 * 8
            // = 4120 bytes for three entries; only the header is written here.
            using (var file = fileSystem.Create(HeaderSize + capacity * EntrySize))
            {
                var header = new byte[HeaderSize];
                // Header layout: bytes 0-3 hold the magic, 4-7 the incremental flag as 1 or 0, and
                // 8-15 the entry count, all in host byte order; the rest of the header stays zero.
                BitConverter.GetBytes(Magic).CopyTo(header, 0);
                BitConverter.GetBytes(incremental ? 1U : 0U).CopyTo(header, 4);
                BitConverter.GetBytes(capacity).CopyTo(header, 8);
                Write(file, header, 0);
                file.Flush();
                return file.Id;
            }
        }

        /// <summary>
        /// Opens an index from its header: an incremental one as <see cref="IncrementalFileVersionIndexReader"/>,
        /// one that stands on its own as <see cref="BaseFileVersionIndexReader"/>. The reader owns the file.
        /// </summary>
        /// <exception cref="InvalidOperationException">The file holds no index.</exception>
        public static FileVersionIndexReaderWriter Open(IRpfsFile file)
        {
            // Only the first 16 bytes carry data: the magic, the flag and the entry count.
            var header = new byte[16];
            // A short read and a wrong magic are both refused; the file is disposed before the
            // throw because the caller has passed ownership of it in.
            if (file.Read(header, 0, (uint)header.Length) != header.Length || BitConverter.ToUInt32(header, 0) != Magic)
            {
                file.Dispose();
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture,
                    RepositoriesLocalization.SpecifiedFileIDIsNotValidIndexFile, file.Id));
            }

            var capacity = BitConverter.ToUInt64(header, 8);
            return BitConverter.ToUInt32(header, 4) != 0
                ? (FileVersionIndexReaderWriter)new IncrementalFileVersionIndexReader(file, capacity)
                : new BaseFileVersionIndexReader(file, capacity);
        }

        public ulong CountEntries()
        {
            return Capacity;
        }

        public ulong ReadIndexEntry(ulong blockOffset)
        {
            // An offset past the end reads as 0, the same as a block never written, rather than
            // throwing.
            if (blockOffset >= Capacity)
            {
                return 0;
            }

            var entries = ReadEntries(blockOffset, 1);
            return entries[0];
        }

        public void ReadIndexEntries(ulong offset, uint count, IBuffer<ulong> buffer)
        {
            // Only the buffer's capacity is checked; entries requested past the end of the index
            // come back as 0.
            if (count > buffer.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(count), RepositoriesLocalization.BufferIsNotLargeEnoughToHoldTheRequestedNumberOfBlocks);
            }

            var entries = ReadEntries(offset, count);
            Array.Copy(entries, 0, buffer.Block, buffer.StartingOffset, count);
        }

        public void ForEachIndexEntry(Action<ulong, ulong> action)
        {
            // Zero entries are skipped, so the action sees only written blocks.
            foreach (var entry in GetIndexEntries())
            {
                action(entry.Item1, entry.Item2);
            }
        }

        public IEnumerable<Tuple<ulong, ulong>> GetIndexEntries()
        {
            // Reads lazily, one chunk per step: a 20000-entry index is read as 8192, 8192 and 3616
            // entries. Disposing the reader mid-enumeration makes the next chunk read throw.
            for (ulong start = 0; start < Capacity; start += EntriesPerChunk)
            {
                var entries = ReadEntries(start, (uint)Math.Min(EntriesPerChunk, Capacity - start));
                for (var index = 0; index < entries.Length; index++)
                {
                    if (entries[index] != 0)
                    {
                        yield return Tuple.Create(start + (ulong)index, entries[index]);
                    }
                }
            }
        }

        public IEnumerable<ulong> GetIndexRecordsWithZeroes(ulong startPosition)
        {
            // Unlike GetIndexEntries, this keeps zero entries, so item i belongs to block
            // startPosition + i; a start at or past Capacity yields nothing.
            for (var start = startPosition; start < Capacity; start += EntriesPerChunk)
            {
                foreach (var entry in ReadEntries(start, (uint)Math.Min(EntriesPerChunk, Capacity - start)))
                {
                    yield return entry;
                }
            }
        }

        public void ForGroupedIndexEntries(IBufferService bufferService, Action<IBuffer<ulong>, IBuffer<ulong>, uint> action)
        {
            ForGroupedIndexEntries(bufferService, action, null, null);
        }

        public void ForGroupedIndexEntries(IBufferService bufferService, Action<IBuffer<ulong>, IBuffer<ulong>, uint> action,
            ReferenceCounter referenceCounter, VolumeImageCheckReport checkReport)
        {
            ForGroupedIndexEntries(GetIndexEntries(), GetType(), bufferService, action, referenceCounter, checkReport);
        }

        /// <summary>
        /// Hands the valid (block offset, record id) entries to the action in groups of at most a records buffer; entries whose
        /// record the reference counter marks invalid go to the check report as corrupted instead.
        /// </summary>
        internal static void ForGroupedIndexEntries(IEnumerable<Tuple<ulong, ulong>> entries, Type owner, IBufferService bufferService,
            Action<IBuffer<ulong>, IBuffer<ulong>, uint> action, ReferenceCounter referenceCounter, VolumeImageCheckReport checkReport)
        {
            // Both buffers are reused for every group, so the action must finish with their
            // contents before it returns; the next group overwrites them.
            using (var recordIds = bufferService.GetRecordIdsBuffer(owner))
            using (var blockOffsets = bufferService.GetRecordIdsBuffer(owner))
            {
                var groupSize = (uint)Math.Min((long)bufferService.RecordsPerBuffer, Math.Min(recordIds.Length, blockOffsets.Length));
                uint count = 0;
                foreach (var entry in entries)
                {
                    // Entries of invalid records are left out of the groups; they are reported
                    // only when a check report is given.
                    if (referenceCounter != null && referenceCounter.IsInvalid(entry.Item2))
                    {
                        if (checkReport != null)
                        {
                            checkReport.FailedDvmRecordReports.Add(new FailedDvmRecordReport
                            {
                                RecordId = entry.Item2,
                                DataBlockOffset = entry.Item1,
                                ErrorCode = ResultCodes.Corrupted,
                            });
                        }

                        continue;
                    }

                    recordIds.Block[recordIds.StartingOffset + count] = entry.Item2;
                    blockOffsets.Block[blockOffsets.StartingOffset + count] = entry.Item1;
                    count++;
                    // A full group is handed over at once and the count restarts.
                    if (count == groupSize)
                    {
                        action(recordIds, blockOffsets, count);
                        count = 0;
                    }
                }

                // The last partial group; when there are no valid entries, the action is never
                // called.
                if (count > 0)
                {
                    action(recordIds, blockOffsets, count);
                }
            }
        }

        public void StartWriteIndexEntries(ulong blockOffset, uint count, IBuffer<ulong> recordIds)
        {
            var entries = new ulong[count];
            // Copies count ids from the buffer's starting offset; the range must end inside the
            // index or WriteEntries throws.
            Array.Copy(recordIds.Block, recordIds.StartingOffset, entries, 0, count);
            WriteEntries(blockOffset, entries);
        }

        public void WriteIndexBlock(IBuffer<ulong> recordIds, IBuffer<ulong> blockOffsets, uint recordCount)
        {
            // Runs of consecutive offsets are written at once.
            uint first = 0;
            while (first < recordCount)
            {
                var start = blockOffsets.Block[blockOffsets.StartingOffset + first];
                uint length = 1;
                // Offsets 5, 6, 7, 10 give two writes, 5 to 7 and then 10; an unsorted or repeated
                // offset simply starts a new run.
                while (first + length < recordCount && blockOffsets.Block[blockOffsets.StartingOffset + first + length] == start + length)
                {
                    length++;
                }

                var entries = new ulong[length];
                Array.Copy(recordIds.Block, recordIds.StartingOffset + first, entries, 0, length);
                WriteEntries(start, entries);
                first += length;
            }
        }

        public void EraseRecords(ulong firstIndexEntry, ulong count, IBuffer zeroBuffer)
        {
            // Zeros are written in chunks: erasing 10000 entries from entry 100 writes 8192 at
            // 100, then 1808 at 8292; a count of 0 writes nothing.
            for (var start = firstIndexEntry; start < firstIndexEntry + count; start += EntriesPerChunk)
            {
                WriteEntries(start, new ulong[Math.Min(EntriesPerChunk, firstIndexEntry + count - start)]);
            }
        }

        public void Flush()
        {
            lock (_lock)
            {
                ThrowIfDisposed();
                _file.Flush();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            lock (_lock)
            {
                // A second call finds _file null and does nothing.
                if (disposing && _file != null)
                {
                    _file.Dispose();
                    _file = null;
                }
            }
        }

        private static void Write(IRpfsFile file, byte[] bytes, ulong byteOffset)
        {
            // The byte array is wrapped in an AdHocBuffer and pinned for the file write; the using
            // disposes the pinned handle afterwards.
            using (var pinned = new AdHocBuffer<byte>(bytes).Pin())
            {
                file.Write(pinned, byteOffset, (uint)bytes.Length);
            }
        }

        private ulong[] ReadEntries(ulong first, uint count)
        {
            // The result starts zeroed, so an empty or out-of-range request returns all zeros.
            var entries = new ulong[count];
            if (first >= Capacity || count == 0)
            {
                return entries;
            }

            // Entries past the end of the index read as 0.
            var available = (uint)Math.Min(count, Capacity - first);
            // Only the in-range part is read: with first = Capacity - 2 and count 5, two entries
            // come from the file and the last three stay 0.
            var bytes = new byte[available * EntrySize];
            lock (_lock)
            {
                ThrowIfDisposed();
                _file.Read(bytes, HeaderSize + first * EntrySize, (uint)bytes.Length);
            }

            Buffer.BlockCopy(bytes, 0, entries, 0, bytes.Length);
            return entries;
        }

        private void WriteEntries(ulong first, ulong[] entries)
        {
            // A write must lie fully inside the index: with Capacity 10, writing 3 entries at 8
            // would end at 11 and throws.
            if (first + (ulong)entries.Length > Capacity)
            {
                throw new ArgumentOutOfRangeException(nameof(first), RepositoriesLocalization.RangeOfBlocksBeingReadExtendsBeyondTheEndOfTheIndex);
            }

            var bytes = new byte[entries.Length * EntrySize];
            Buffer.BlockCopy(entries, 0, bytes, 0, bytes.Length);
            lock (_lock)
            {
                ThrowIfDisposed();
                Write(_file, bytes, HeaderSize + first * EntrySize);
            }
        }

        private void ThrowIfDisposed()
        {
            if (_file == null)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }
    }
}
