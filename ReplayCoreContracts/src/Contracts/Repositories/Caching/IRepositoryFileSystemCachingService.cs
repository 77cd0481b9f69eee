using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Contracts.Repositories.Caching
{
    /// <summary>
    /// Keeps a cache of the directory tree of a DVM repository's file system in a file, so that a
    /// mount does not have to read every directory and file specification from the repository.
    /// </summary>
    public interface IRepositoryFileSystemCachingService
    {
        /// <summary>
        /// The cached tree of the directory with the given RPFS file id, or null when the cache file
        /// is missing, unreadable or holds another tree.
        /// </summary>
        object ReadCachedRepositoryData(string repositoryCacheDataPath, ulong rpfsFileId);

        /// <summary>
        /// Writes the cached tree of the root directory to the cache file.
        /// </summary>
        void WriteCachedRepositoryData(string repositoryCacheDataPath, object cachedRootDirectory);

        /// <summary>
        /// Deletes the repository's cache file, so that the next mount reads the repository itself.
        /// </summary>
        void CleanupCachedRepositoryFileSystem(IDvmRepository repository);
    }
}
