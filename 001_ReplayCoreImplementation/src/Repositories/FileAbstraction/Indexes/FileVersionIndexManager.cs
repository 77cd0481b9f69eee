using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.DeferredDelete;
using Replay.Core.Implementation.DeferredDelete.Contracts;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Indexes
{
    /// <summary>
    /// Creates, opens and deletes the index files of the file versions of a DVM repository, in the
    /// format of <see cref="FileVersionIndexReaderWriter"/>. An index whose records lose their
    /// references goes to the repository's deletion queue; the deferred delete releases the records
    /// and removes the file.
    /// </summary>
    public class FileVersionIndexManager : IFileVersionIndexManager
    {
        /// <summary>
        /// Bytes before the first entry of an index file.
        /// </summary>
        public const uint IndexHeaderSize = FileVersionIndexReaderWriter.HeaderSize;

        private readonly IRpfsFilesDeletionQueue _deletionQueue;
        private readonly IIndexEntriesMapService _indexEntriesMapService;

        public FileVersionIndexManager(IDvmRepositoryInternal repository, IRpfsFilesDeletionQueue deletionQueue, IIndexEntriesMapService indexEntriesMapService)
        {
            if (repository == null)
            {
                throw new ArgumentNullException(nameof(repository));
            }

            Repository = repository;
            _deletionQueue = deletionQueue;
            _indexEntriesMapService = indexEntriesMapService;
        }

        public IDvmRepositoryInternal Repository { get; }

        /// <summary>
        /// A version with a parent keeps only the blocks it wrote, so its index is incremental.
        /// </summary>
        public ulong CreateIndexFile(FileVersionSpecification specification)
        {
            var incremental = specification.ParentNumber != FileVersionSpecification.NullVersionNumber;
            return FileVersionIndexReaderWriter.Create(
                Repository.Volume.RecoveryPointFileSystem,
                FileVersionIndexReaderWriter.EntriesFor(specification.TotalCapacity),
                incremental);
        }

        public void DeleteIndexFile(ulong indexFileId, bool deleteRawDataBlocks)
        {
            if (!deleteRawDataBlocks || _deletionQueue == null)
            {
                Repository.Volume.RecoveryPointFileSystem.DeleteFile(indexFileId);
                return;
            }

            _deletionQueue.Enqueue(new DeleteQueueEntryV2(indexFileId, RpfsFileType.Index, DeleteQueueProcessingState.ToBeProcessed, 0));
            _deletionQueue.Commit();
        }

        public IFileVersionIndexReader OpenIndexForRead(ulong indexFileId)
        {
            return Open(indexFileId);
        }

        public IFileVersionIndexReader OpenIndexForReadPart(ulong indexFileId)
        {
            // The entries a partly written index lacks read as 0.
            return Open(indexFileId);
        }

        public IFileVersionIndexReader OpenIndexChainForRead(IList<ulong> incrementalIndexFileIds, ulong baseIndexFileId, ulong capacity)
        {
            var readers = OpenAll(incrementalIndexFileIds.Concat(new[] { baseIndexFileId }));
            return new FileVersionIndexChainReader(readers, capacity);
        }

        public IFileVersionIndexReader OpenPartialIndexChainForRead(IEnumerable<ulong> incrementalIndexFileIds, ulong capacity)
        {
            return new FileVersionIndexChainReader(OpenAll(incrementalIndexFileIds), capacity);
        }

        public IFileVersionIndexWriter OpenIndexForWrite(ulong indexFileId, bool append)
        {
            // Entries are written in place at their block, so appending and rewriting are alike.
            return Open(indexFileId);
        }

        public IFileVersionIndexWriter OpenIndexForDelete(ulong indexFileId)
        {
            return Open(indexFileId);
        }

        private FileVersionIndexReaderWriter Open(ulong indexFileId)
        {
            return FileVersionIndexReaderWriter.Open(Repository.Volume.RecoveryPointFileSystem.Open(indexFileId));
        }

        private List<IFileVersionIndexReader> OpenAll(IEnumerable<ulong> newestFirstIndexFileIds)
        {
            var readers = new List<IFileVersionIndexReader>();
            try
            {
                foreach (var indexFileId in newestFirstIndexFileIds)
                {
                    readers.Add(Open(indexFileId));
                }

                return readers;
            }
            catch
            {
                readers.ForEach(reader => reader.Dispose());
                throw;
            }
        }
    }
}
