/*
 * Shows a volume image kept in an attached archive as raw records, where each record id is the
 * block offset it holds. On first use it builds a sorted map from block offset to index entry out
 * of the reader's entries. Record ids, keys and the allocated-block bitmap are all answered from
 * that map. Record reads go through the reader into fixed 8192-byte slots of the caller's buffer.
 * The mount disposes the reader it was given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage
{
    /// <summary>
    /// The raw view of a volume image kept in an attached archive: its stored records as they are in the
    /// archive's data files. A record is known by the offset of the block it holds (its record id is the
    /// block offset), its key is the record's dedupe hash.
    /// </summary>
    public class BackupBasedReadOnlyRawMount : IImplementationDependentReadOnlyFullRawMount
    {
        private const uint BlockSize = 8192;

        /// <summary>
        /// What a missing block's record id reads as.
        /// </summary>
        public const ulong NoRecord = ulong.MaxValue;

        private IBackupFileReaderRaw _reader;
        /// <summary>
        /// Built once on first use and then kept. There is one entry per block offset: if two
        /// entries share an offset, the later one replaces the earlier.
        /// </summary>
        private SortedDictionary<ulong, MappedIndexEntryMetadata> _entries;

        public BackupBasedReadOnlyRawMount(IBackupFileReaderRaw reader)
        {
            _reader = reader;
        }

        public ulong MaxBlockOffset => _reader.MaxBlockOffset;

        public uint KeySize => sizeof(ulong);

        private SortedDictionary<ulong, MappedIndexEntryMetadata> Entries
        {
            get
            {
                if (_entries == null)
                {
                    var entries = new SortedDictionary<ulong, MappedIndexEntryMetadata>();
                    foreach (var entry in _reader.GetMappedIndexEntries())
                    {
                        entries[entry.VolumeBlockOffset] = entry;
                    }

                    _entries = entries;
                }

                return _entries;
            }
        }

        public Task<uint> StartReadRawRecords(IBuffer<byte> dataBuffer, IBuffer<ulong> recordIds, IBuffer<RecordMetadata> metadataBuffer, uint recordCount)
        {
            return Task.Run(() =>
            {
                for (uint i = 0; i < recordCount; i++)
                {
                    // Each id must be a block offset held in the map. An id such as NoRecord
                    // throws KeyNotFoundException, which faults the returned task.
                    var entry = Entries[recordIds.Block[i]];
                    // Record i goes to bytes i*8192 onward, so record 2 fills bytes 16384 to
                    // 24575. The reader is given only this one-block slot to write into.
                    using (var slot = new SubsetBuffer<byte>(dataBuffer, i * BlockSize, BlockSize, false))
                    {
                        _reader.Read(slot, new[] { entry });
                    }

                    // The metadata comes from the index entry, not from the bytes just read.
                    metadataBuffer.Block[i] = entry.RecordMetadata;
                }

                return recordCount;
            });
        }

        public Task StartReadKeys(IBuffer<ulong> recordsToRead, IBuffer<byte> keys, uint recordCount)
        {
            return Task.Run(() =>
            {
                for (uint i = 0; i < recordCount; i++)
                {
                    // The key is the 8 bytes of the ulong dedupe hash in machine byte order. Keys
                    // sit back to back, so record 2's key fills bytes 16 to 23.
                    var key = BitConverter.GetBytes(Entries[recordsToRead.Block[i]].RecordMetadata.DedupeHash);
                    Buffer.BlockCopy(key, 0, keys.Block, (int)(i * KeySize), key.Length);
                }
            });
        }

        public IBitmap GetAllocatedBlocks()
        {
            // Holds one bit for each block from 0 to MaxBlockOffset; only the blocks the map holds
            // are set.
            var bitmap = new Bitmap(MaxBlockOffset + 1);
            foreach (var block in Entries.Keys)
            {
                bitmap.SetAt(block, true);
            }

            return bitmap;
        }

        public IEnumerable<Tuple<ulong, ulong>> GetIndexEntries()
        {
            // Each pair repeats the block because the record id equals the block offset. The list
            // is built at once, so later calls to the map do not change it.
            return Entries.Keys.Select(block => Tuple.Create(block, block)).ToList();
        }

        /// <summary>
        /// The record ids of the blocks from the offset on (<see cref="NoRecord"/> for a block the image doesn't hold).
        /// </summary>
        public IList<ulong> GetIndexEntries(ulong offset, uint count)
        {
            var result = new List<ulong>((int)count);
            // With offset 10 and count 3, where blocks 10 and 12 are held, the result is 10,
            // NoRecord, 12.
            for (ulong block = offset; block < offset + count; block++)
            {
                result.Add(Entries.ContainsKey(block) ? block : NoRecord);
            }

            return result;
        }

        public void ReadIndexEntry(ulong blockOffset, out ulong recordId)
        {
            recordId = Entries.ContainsKey(blockOffset) ? blockOffset : NoRecord;
        }

        public void Dispose()
        {
            // Nulling the reader makes any later Dispose do nothing.
            if (_reader != null)
            {
                _reader.Dispose();
                _reader = null;
            }
        }
    }
}
