/*
 * Builder for a rollup version that only writes record ids into the version's index and never
 * writes block data. Commit keeps the base flow of flushing the index and setting the committed
 * flag, but it does not mark the version itself committed.
 */
using System;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.RecoveryPoints;
using System.Threading.Tasks;

namespace Replay.Core.Implementation.Repositories.FileAbstraction
{
    public class FileVersionBuilderRollup : FileVersionBuilderBase, IFileVersionBuilder
    {
        public FileVersionBuilderRollup(IDvmRepositoryInternal repository, IFileVersionInternal newVersion)
        {
            IndexWriter = repository.FileVersionIndexManager.OpenIndexForWrite(newVersion.Specification.IndexRpfsFileId, true);

            NewVersion = newVersion;
            // With this set, a builder that is finalized without Dispose logs an error, and in
            // debug builds it throws.
            NeedsDispose = true;
        }

        public Task StartWrite(IBuffer<Byte> data, ulong blockOffset, uint blockLength)
        {
            throw new NotSupportedException(RepositoriesLocalization.VersionMayBeUsedForRollupOnlyWhichDoesnotNeedWritingReadingNewData);
        }

        public Task StartWriteRecordIds(IBuffer<ulong> recordIds, ulong blockOffset, ulong blockLength)
        {
            // The index entries are written on a separate task. blockLength is narrowed to uint,
            // so values above uint.MaxValue wrap.
            return Task.Factory.StartNew(() => IndexWriter.StartWriteIndexEntries(blockOffset, (uint)blockLength, recordIds));
        }

        protected override void MarkFileVersionCommitted()
        {
            // no extra changes are needed
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The index writer is disposed and cleared before the base runs. The base
                // uncommitted path then finds no writer and skips its index flush.
                if (IndexWriter != null)
                {
                    IndexWriter.Dispose();
                    IndexWriter = null;
                }
            }

            base.Dispose(disposing);
        }
    }
}
