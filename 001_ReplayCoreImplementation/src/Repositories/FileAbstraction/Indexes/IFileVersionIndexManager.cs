using System.Collections.Generic;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Indexes
{
    /// <summary>
    /// Creates, opens and deletes the index files (RPFS files) of the file versions of a DVM
    /// repository.
    /// </summary>
    public interface IFileVersionIndexManager
    {
        IDvmRepositoryInternal Repository { get; }

        /// <summary>
        /// Creates an index file sized for the version and returns its RPFS file id.
        /// </summary>
        ulong CreateIndexFile(FileVersionSpecification specification);

        /// <summary>
        /// Deletes the index file; with deleteRawDataBlocks set, the records it references lose
        /// one reference each.
        /// </summary>
        void DeleteIndexFile(ulong indexFileId, bool deleteRawDataBlocks);

        IFileVersionIndexReader OpenIndexForRead(ulong indexFileId);

        /// <summary>
        /// Opens an index that may have been written only in part.
        /// </summary>
        IFileVersionIndexReader OpenIndexForReadPart(ulong indexFileId);

        /// <summary>
        /// Opens the chain of an incremental version: each block is read from the newest index of
        /// the chain that holds it, down to the base index.
        /// </summary>
        IFileVersionIndexReader OpenIndexChainForRead(IList<ulong> incrementalIndexFileIds, ulong baseIndexFileId, ulong capacity);

        /// <summary>
        /// Opens the incremental indexes of a chain without its base.
        /// </summary>
        IFileVersionIndexReader OpenPartialIndexChainForRead(IEnumerable<ulong> incrementalIndexFileIds, ulong capacity);

        IFileVersionIndexWriter OpenIndexForWrite(ulong indexFileId, bool append);

        /// <summary>
        /// Opens the index for erasing the entries of records already released.
        /// </summary>
        IFileVersionIndexWriter OpenIndexForDelete(ulong indexFileId);
    }
}
