using System;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;

namespace Replay.Core.Implementation.Repositories
{
    /// <summary>
    /// Finds the records of a DVM repository by their dedupe keys, so that data the repository
    /// already holds is referenced instead of sent again.
    /// </summary>
    public interface IRepositoryIndexService
    {
        /// <summary>
        /// Fills recordIds with the record of each key (0 where the repository has none) and takes
        /// a reference on each record found; for each key not found, calls cacheMissCallback with
        /// 0, the record's state (default when recordState is null) and its index in the batch.
        /// </summary>
        void LookupOrCreateIndexes<T>(
            Action<ulong, T, int> cacheMissCallback,
            IFileVersionIndexWriter indexWriter,
            uint recordCount,
            IBuffer<ulong> recordIds,
            IBuffer<byte> recordKeys,
            IBuffer<T> recordState)
            where T : struct;
    }
}
