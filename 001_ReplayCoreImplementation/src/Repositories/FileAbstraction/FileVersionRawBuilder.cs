/*
 * Builds a new file version from data already split into records, not from plain block ranges:
 * record data with its metadata, record keys with a cache-miss callback, or bare record ids, each
 * paired with the block offsets they belong to. Data and keys go through the raw data writer built
 * over the index writer. Record ids skip that writer and go straight to the index writer.
 */
using System;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Repositories.FileAbstraction.Data;

namespace Replay.Core.Implementation.Repositories.FileAbstraction
{
    /// <summary>
    /// Builder of a new version written as raw records (records, keys or record ids with their
    /// block offsets), as replication and the staging area hand them over.
    /// </summary>
    public class FileVersionRawBuilder : FileVersionBuilderBase, IFileVersionRawBuilder
    {
        /// <param name="indexFileId">The index file to write; 0 for the new version's own index.</param>
        public FileVersionRawBuilder(IDvmRepositoryInternal repository, IFileVersionInternal newVersion, ulong indexFileId)
        {
            NewVersion = newVersion;
            // Example: indexFileId 0 writes the version's own IndexRpfsFileId; any other value
            // writes that index file instead.
            IndexWriter = repository.FileVersionIndexManager.OpenIndexForWrite(
                indexFileId != 0 ? indexFileId : newVersion.Specification.IndexRpfsFileId, true);
            try
            {
                // The raw writer is built over the index writer, so if creating it fails, nothing
                // else holds the index writer and it must be disposed here.
                DataWriter = repository.FileVersionDataFactory.CreateRawWriter(IndexWriter);
            }
            catch
            {
                IndexWriter.Dispose();
                // Clearing the field leaves no reference to the disposed writer, and the bare
                // throw keeps the original exception.
                IndexWriter = null;
                throw;
            }

            // Set last, once both writers exist.
            NeedsDispose = true;
        }

        private IFileVersionRawDataWriter RawWriter
        {
            // The constructor stores the result of CreateRawWriter in DataWriter, which this cast
            // relies on.
            get { return (IFileVersionRawDataWriter)DataWriter; }
        }

        public Task StartWrite(IBuffer<byte> data, IBuffer<ulong> blockOffsets, IBuffer<RecordMetadata> meta, uint recordCount)
        {
            return RawWriter.StartWrite(data, blockOffsets, meta, recordCount);
        }

        public Task StartWriteRecordIds(IBuffer<ulong> recordIds, IBuffer<ulong> blockOffsets, uint recordCount)
        {
            // The index block is written synchronously inside a started task, so the caller gets a
            // Task like the other writes.
            return Task.Factory.StartNew(() => IndexWriter.WriteIndexBlock(recordIds, blockOffsets, recordCount));
        }

        public Task StartWriteKeys<T>(IBuffer<byte> recordKeys, IBuffer<ulong> blockOffsets, IBuffer<T> recordState, Action<ulong, T, int> cacheMissCallback, uint recordCount)
            where T : struct
        {
            return RawWriter.StartWriteKeys(recordKeys, blockOffsets, recordState, cacheMissCallback, recordCount);
        }
    }
}
