using System;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Repositories.FileAbstraction.Data;

namespace Replay.Core.Implementation.Repositories.FileAbstraction
{
    /// <summary>
    /// Builder of a new version written block by block: data goes through the repository's data
    /// writer (dedupe, compression and encryption as the version's specification says), record ids
    /// straight into the version's index.
    /// </summary>
    public class FileVersionBuilder : FileVersionBuilderBase, IFileVersionBuilder
    {
        public FileVersionBuilder(IDvmRepositoryInternal repository, string encryptionKeyId, IFileVersionInternal newVersion)
        {
            NewVersion = newVersion;
            // The index may already hold entries (a version that reuses an index file), so it is
            // opened for appending. The data writer owns the index writer from here on.
            IndexWriter = repository.FileVersionIndexManager.OpenIndexForWrite(newVersion.Specification.IndexRpfsFileId, true);
            try
            {
                DataWriter = repository.FileVersionDataFactory.CreateWriter(
                    IndexWriter, newVersion.Specification.IsCompressed, newVersion.Specification.IsDeduped, encryptionKeyId);
            }
            catch
            {
                IndexWriter.Dispose();
                IndexWriter = null;
                throw;
            }

            // Opts into the finalizer check, so a builder that is never disposed gets reported.
            NeedsDispose = true;
        }

        public Task StartWrite(IBuffer<byte> data, ulong blockOffset, uint blockLength)
        {
            return ((IFileVersionDataWriter)DataWriter).StartWrite(data, blockOffset, blockLength);
        }

        public Task StartWriteRecordIds(IBuffer<ulong> recordIds, ulong blockOffset, ulong blockLength)
        {
            return Task.Factory.StartNew(() => IndexWriter.StartWriteIndexEntries(blockOffset, (uint)blockLength, recordIds));
        }
    }
}
