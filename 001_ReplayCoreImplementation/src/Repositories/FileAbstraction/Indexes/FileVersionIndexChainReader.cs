/*
 * Presents several file version indexes as one index over a fixed capacity of blocks. A block's
 * record id is the first nonzero id among the readers in the order given, and zero means no
 * record. A single lookup stops at the first hit, while a ranged read reads the whole range from
 * every reader and fills only slots that are still empty. Enumerations page through
 * ReadIndexEntries in chunks of 8192, and Dispose disposes every reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Implementation.RecoveryPoints.Checks;
using Replay.Core.Implementation.RecoveryPoints.Checks.ReferenceCounting;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Indexes
{
    /// <summary>
    /// Reads the indexes of a chain of file versions as one: each block is read from the newest
    /// index that holds it, down to the base index (when the chain has one). The readers are given
    /// newest first; the chain owns them.
    /// </summary>
    public class FileVersionIndexChainReader : IFileVersionIndexReader
    {
        /// <summary>
        /// Order matters: earlier readers take precedence over later ones.
        /// </summary>
        private readonly IList<IFileVersionIndexReader> _readers;
        private readonly ulong _capacity;

        public FileVersionIndexChainReader(IEnumerable<IFileVersionIndexReader> newestFirstReaders, ulong capacity)
        {
            if (newestFirstReaders == null)
            {
                throw new ArgumentNullException(nameof(newestFirstReaders));
            }

            _readers = newestFirstReaders.ToList();
            _capacity = capacity;
        }

        /// <summary>
        /// Example: a capacity of 1000 gives 999, and a capacity of 0 gives 0 rather than wrapping
        /// to the largest value.
        /// </summary>
        public ulong MaxBlockOffset => _capacity == 0 ? 0 : _capacity - 1;

        /// <summary>
        /// Counts every block up to the capacity, including those without records, not only the
        /// nonzero entries.
        /// </summary>
        public ulong CountEntries()
        {
            return _capacity;
        }

        public ulong ReadIndexEntry(ulong blockOffset)
        {
            // Offsets at or past the capacity read as no record without asking any reader.
            if (blockOffset >= _capacity)
            {
                return 0;
            }

            foreach (var reader in _readers)
            {
                var recordId = reader.ReadIndexEntry(blockOffset);
                if (recordId != 0)
                {
                    return recordId;
                }
            }

            return 0;
        }

        public void ReadIndexEntries(ulong offset, uint count, IBuffer<ulong> buffer)
        {
            if (count > buffer.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(count), RepositoriesLocalization.BufferIsNotLargeEnoughToHoldTheRequestedNumberOfBlocks);
            }

            // merged collects the result, and part is reused for each reader; every reader is read
            // over the full range, even once all slots are filled.
            var merged = new ulong[count];
            var part = new ulong[count];
            foreach (var reader in _readers)
            {
                using (var partBuffer = new Replay.Common.Containers.Implementation.Buffers.AdHocBuffer<ulong>(part))
                {
                    reader.ReadIndexEntries(offset, count, partBuffer);
                }

                for (var index = 0; index < count; index++)
                {
                    // A later reader fills only empty slots. Example: if the first reader gives
                    // 0,7 and the second gives 5,9 for two blocks, the result is 5,7.
                    if (merged[index] == 0)
                    {
                        merged[index] = part[index];
                    }
                }
            }

            for (var index = 0; index < count; index++)
            {
                // Slots past the capacity are zeroed even if a reader returned ids for them,
                // matching ReadIndexEntry.
                buffer.Block[buffer.StartingOffset + index] = offset + (ulong)index < _capacity ? merged[index] : 0;
            }
        }

        public void ForEachIndexEntry(Action<ulong, ulong> action)
        {
            foreach (var entry in GetIndexEntries())
            {
                action(entry.Item1, entry.Item2);
            }
        }

        public IEnumerable<Tuple<ulong, ulong>> GetIndexEntries()
        {
            // Offsets are counted here because GetIndexRecordsWithZeroes yields one value per
            // block, in order from 0.
            var blockOffset = 0UL;
            foreach (var recordId in GetIndexRecordsWithZeroes(0))
            {
                if (recordId != 0)
                {
                    yield return Tuple.Create(blockOffset, recordId);
                }

                blockOffset++;
            }
        }

        public IEnumerable<ulong> GetIndexRecordsWithZeroes(ulong startPosition)
        {
            const uint chunk = 8192;
            // Example: a capacity of 20000 read from position 0 gives chunks of 8192, 8192 and
            // 3616; a start at or past the capacity yields nothing.
            for (var start = startPosition; start < _capacity; start += chunk)
            {
                var count = (uint)Math.Min(chunk, _capacity - start);
                var entries = new ulong[count];
                using (var buffer = new Replay.Common.Containers.Implementation.Buffers.AdHocBuffer<ulong>(entries))
                {
                    ReadIndexEntries(start, count, buffer);
                }

                foreach (var entry in entries)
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
            // The shared static helper groups the merged entries, which already leave out blocks
            // without records.
            FileVersionIndexReaderWriter.ForGroupedIndexEntries(GetIndexEntries(), GetType(), bufferService, action, referenceCounter, checkReport);
        }

        public void Dispose()
        {
            // After the list is cleared, a second Dispose does nothing, and later reads find no
            // readers and return zeros.
            foreach (var reader in _readers)
            {
                reader.Dispose();
            }

            _readers.Clear();
        }
    }
}
