/*
 * Merges a chain of file versions into a rollup version of the newest file while keeping record
 * reference counts right. CreateMergedFileVersionBuilder starts the merged index from the base. It
 * clones the base index when the newest volume has not grown past it; otherwise it creates a fresh
 * version and copies the base entries in. WriteRecordIdsToMergedFileVersion then drains queued
 * portions of (block, record id) pairs run by run. Each new record gains a reference, and when
 * there is a base, the base record a block overrides loses one. DedupeVolume makes these changes
 * and is waited on synchronously.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;
using Replay.Core.Implementation.Rollup;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Merging
{
    /// <summary>
    /// Merges a chain of DVM file versions into one rollup version of the newest file. The merged index holds a
    /// reference to each record it names: a cloned (or copied) base index gets its records' references added, and every record
    /// written over the base gets one while the record it overrides loses the clone's one. The merged versions
    /// keep their own references until they are deleted.
    /// </summary>
    public class FileVersionMerger : BaseFileVersionMerger
    {
        /// <summary>
        /// References for a cloned index are added in calls of up to 1024 record ids each.
        /// </summary>
        private const int RefCountBatchSize = 1024;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private ulong _bytesDone;

        public FileVersionMerger(IEnumerable<IFileVersionInternal> fileVersionsToMerge, IBufferService bufferService, IDvmRepositoryInternal repositoryInternal,
            IFileVersionIndexManager fileVersionIndexManager)
            : base(fileVersionsToMerge, bufferService, repositoryInternal, fileVersionIndexManager)
        {
        }

        protected override IFileVersionBuilder CreateMergedFileVersionBuilder()
        {
            var newest = NewestFileVersionToMerge;
            var entries = FileVersionIndexReaderWriter.EntriesFor(newest.GetMaxTotalCapacity());
            // IndexHeaderSize plus 8 bytes per entry: a 1 GiB volume gives 131072 entries, so
            // 1048576 bytes of entries follow the header.
            var capacity = IndexHeaderSize + entries * sizeof(ulong);

            // A clone keeps the base index's number of entries: a volume grown since the base gets its entries copied instead.
            ulong clonedIndexFileId;
            // GrewSinceBase is checked first, so no clone is attempted for a grown volume.
            if (!GrewSinceBase(entries) && TryCloneIndexFileFromBase(out clonedIndexFileId, capacity))
            {
                return newest.File.CreateVersionForRollup(MergedFileVersionParameters, MergedFileVersionParentNumber, clonedIndexFileId);
            }

            var builder = newest.File.CreateVersionForRollup(MergedFileVersionParameters, MergedFileVersionParentNumber);
            if (HasBaseFileVersionToMerge)
            {
                // The base index could not be cloned (it still depends on other images): its entries are copied in first.
                try
                {
                    CopyBaseEntries(builder);
                }
                catch
                {
                    // The uncommitted version is dropped with its builder.
                    builder.Dispose();
                    throw;
                }
            }

            return builder;
        }

        protected override void CompleteCloneIndexFileFromBase(ulong clonedIndexFileId)
        {
            _logger.Debug("Adding references to the records of the cloned index file '{0}'", clonedIndexFileId);
            // Each record named by the clone gains one reference, matching the references that the
            // copy path adds through WritePortion.
            using (var reader = IndexManager.OpenIndexForRead(clonedIndexFileId))
            {
                var batch = new List<ulong>(RefCountBatchSize);
                foreach (var entry in reader.GetIndexEntries())
                {
                    // Cancellation is checked per entry; references added by batches already sent
                    // stay added.
                    CancellationToken.ThrowIfCancellationRequested();
                    batch.Add(entry.Item2);
                    if (batch.Count == RefCountBatchSize)
                    {
                        IncrementRefs(batch);
                        AddProgress((ulong)batch.Count, RollupPhase.IncrementRecordsRefCount);
                        batch.Clear();
                    }
                }

                // The remaining partial batch; when it is empty, IncrementRefs does nothing and
                // progress grows by 0.
                IncrementRefs(batch);
                AddProgress((ulong)batch.Count, RollupPhase.IncrementRecordsRefCount);
            }
        }

        protected override void WriteRecordIdsToMergedFileVersion(IFileVersionBuilder mergedVersionBuilder, RecordIdsPortionCollection readWriteQueue, CancellationTokenSource cancellationTokenSource)
        {
            try
            {
                // The merged index starts as the base's entries (cloned or copied), and the chain writes each block once:
                // the record a block held before is the base's.
                using (var overriddenReader = HasBaseFileVersionToMerge ? IndexManager.OpenIndexForRead(BaseFileVersionToMerge.Specification.IndexRpfsFileId) : null)
                {
                    // Portions are written in the order they are taken.
                    foreach (var portion in readWriteQueue.GetConsumingEnumerable(cancellationTokenSource.Token))
                    {
                        WritePortion(mergedVersionBuilder, portion, overriddenReader);
                    }
                }
            }
            catch
            {
                // Any failure cancels the shared source before rethrowing, so other work observing
                // its token stops too.
                cancellationTokenSource.Cancel();
                throw;
            }
        }

        private void WritePortion(IFileVersionBuilder mergedVersionBuilder, RecordIdsPortion portion, IFileVersionIndexReader overriddenReader)
        {
            var entries = portion.Entries;
            var phase = overriddenReader != null ? RollupPhase.WriteNewRecordsWithDecrementingRefCountForOverriddenRecords : RollupPhase.WriteNewRecords;
            var first = 0;
            while (first < entries.Count)
            {
                // Runs of consecutive blocks are written at once.
                var length = 1;
                // Keys 10, 11, 12, 20 make two runs, 10 to 12 and then 20; keys are taken in queue
                // order.
                while (first + length < entries.Count && entries[first + length].Key == entries[first].Key + (ulong)length)
                {
                    length++;
                }

                var run = entries.Skip(first).Take(length).ToArray();
                var newRecords = run.Select(x => x.Value).ToArray();
                // The base record of each block in the run; a zero means the base never wrote the
                // block, so there is nothing to release.
                var overridden = overriddenReader != null
                    ? run.Select(x => overriddenReader.ReadIndexEntry(x.Key)).Where(x => x != 0).ToList()
                    : new List<ulong>();

                // New records gain a reference before the write and overridden ones lose one after
                // it, so a record that is both gains its reference before it loses one.
                IncrementRefs(newRecords.Where(x => x != 0).ToList());
                using (var buffer = BufferService.GetRecordIdsBuffer(GetType()))
                {
                    // A run longer than the buffer goes in slices: 3000 blocks with a 1024-entry
                    // buffer are written as 1024, 1024 and 952, starting at the run start plus 0,
                    // 1024 and 2048.
                    for (var offset = 0; offset < length; offset += (int)buffer.Length)
                    {
                        var count = (int)Math.Min((long)buffer.Length, length - offset);
                        Array.Copy(newRecords, offset, buffer.Block, (long)buffer.StartingOffset, count);
                        mergedVersionBuilder.StartWriteRecordIds(buffer, run[0].Key + (ulong)offset, (ulong)count).Wait(CancellationToken);
                    }
                }

                DecrementRefs(overridden);
                AddProgress((ulong)length, phase);
                first += length;
            }
        }

        private bool GrewSinceBase(ulong entries)
        {
            if (!HasBaseFileVersionToMerge)
            {
                return false;
            }

            using (var baseReader = IndexManager.OpenIndexForRead(BaseFileVersionToMerge.Specification.IndexRpfsFileId))
            {
                // Grown means the base index has fewer slots than the newest volume needs.
                return baseReader.CountEntries() < entries;
            }
        }

        private void CopyBaseEntries(IFileVersionBuilder builder)
        {
            using (var baseReader = IndexManager.OpenIndexForRead(BaseFileVersionToMerge.Specification.IndexRpfsFileId))
            {
                // Base entries pass through WritePortion without an overridden reader, so each
                // copied record gains one reference and nothing is released.
                var portion = new RecordIdsPortion(RecordIdsPortionReader.PortionSize);
                foreach (var entry in baseReader.GetIndexEntries())
                {
                    CancellationToken.ThrowIfCancellationRequested();
                    portion.Add(entry.Item1, entry.Item2);
                    if (portion.Count >= RecordIdsPortionReader.PortionSize)
                    {
                        WritePortion(builder, portion, null);
                        portion = new RecordIdsPortion(RecordIdsPortionReader.PortionSize);
                    }
                }

                // The last portion, possibly empty, in which case WritePortion writes nothing.
                WritePortion(builder, portion, null);
            }
        }

        private void IncrementRefs(IList<ulong> recordIds)
        {
            if (recordIds.Count == 0)
            {
                return;
            }

            // Blocks on the result and disposes it; an empty list makes no call.
            using (DedupeVolume.StartIncrementRefs(recordIds.ToArray(), (uint)recordIds.Count, null, false).Result)
            {
            }
        }

        private void DecrementRefs(IList<ulong> recordIds)
        {
            if (recordIds.Count == 0)
            {
                return;
            }

            using (DedupeVolume.StartDeleteRecords(recordIds.ToArray(), (uint)recordIds.Count, null).Result)
            {
            }
        }

        private void AddProgress(ulong blocks, string phase)
        {
            // Each block counts as 8192 bytes; the total is capped so progress never passes
            // TotalBytesToProcess.
            _bytesDone += blocks * 8192UL;
            ReportProgress(Math.Min(_bytesDone, TotalBytesToProcess), phase);
        }
    }
}
