/*
 * Reads, writes and deletes the cache file that holds one repository's CachedDirectory tree. All
 * three operations take the same lock object, so within this instance a read never sees a
 * half-replaced file and two writes do not interleave. Every read failure comes back as null, and
 * the tree crosses the interface typed as object; a write ignores anything that is not a
 * CachedDirectory.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Caching;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories.Caching
{
    /// <summary>
    /// Keeps the cached directory tree of a DVM repository in its cache file. A cache that cannot
    /// be read is treated as missing, so the repository is then read from its storage.
    /// </summary>
    public class RepositoryFileSystemCachingService : IRepositoryFileSystemCachingService
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// One serializer for the service's lifetime, used only under _fileLock.
        /// </summary>
        private readonly RepositoryFileSystemCacheSerializer _serializer = new RepositoryFileSystemCacheSerializer();
        private readonly object _fileLock = new object();

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "A broken cache is only a missing cache")]
        public object ReadCachedRepositoryData(string repositoryCacheDataPath, ulong rpfsFileId)
        {
            // A repository without a cache path has no cache, so there is nothing to read.
            if (string.IsNullOrEmpty(repositoryCacheDataPath))
            {
                return null;
            }

            lock (_fileLock)
            {
                if (!File.Exists(repositoryCacheDataPath))
                {
                    return null;
                }

                try
                {
                    var root = _serializer.ReadCachedDirectory(repositoryCacheDataPath);
                    // A cache written for another directory is treated as missing, e.g. a file
                    // whose root id is 5 when rpfsFileId 7 is asked for, and so is a file that
                    // reads back as null.
                    if (root == null || root.Id != rpfsFileId)
                    {
                        _logger.Warn("Repository cache '{0}' does not hold the directory {1}", repositoryCacheDataPath, rpfsFileId);
                        return null;
                    }

                    return root;
                }
                catch (Exception ex)
                {
                    _logger.WarnException(ex, "Unable to read repository cache '{0}'", repositoryCacheDataPath);
                    return null;
                }
            }
        }

        /// <summary>
        /// Writes the tree into a temporary file first and then replaces the cache file with it,
        /// so that a failed write leaves the previous cache.
        /// </summary>
        public void WriteCachedRepositoryData(string repositoryCacheDataPath, object cachedRootDirectory)
        {
            // An empty path, or any object that is not a CachedDirectory (null included), makes
            // this a no-op without an error.
            var root = cachedRootDirectory as CachedDirectory;
            if (string.IsNullOrEmpty(repositoryCacheDataPath) || root == null)
            {
                return;
            }

            lock (_fileLock)
            {
                // Creates the cache's folder when needed; a bare file name has no folder part and
                // skips this step.
                var directory = Path.GetDirectoryName(repositoryCacheDataPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // The temporary file sits beside the target with ".tmp" appended, so the Move
                // below stays within one folder.
                var temporaryPath = repositoryCacheDataPath + ".tmp";
                _serializer.WriteCachedDirectory(root, temporaryPath);
                // File.Move fails when the target already exists, so the old cache is deleted
                // first; the short gap with no cache file cannot be seen by a read, which waits on
                // the same lock.
                if (File.Exists(repositoryCacheDataPath))
                {
                    File.Delete(repositoryCacheDataPath);
                }

                File.Move(temporaryPath, repositoryCacheDataPath);
            }
        }

        public void CleanupCachedRepositoryFileSystem(IDvmRepository repository)
        {
            if (repository == null)
            {
                throw new ArgumentNullException("repository");
            }

            // A repository without a cache path has nothing to delete.
            var path = repository.RepositoryCacheDataPath;
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            // Uses the same lock as reading and writing, so a delete cannot fall between a write's
            // delete and its move.
            lock (_fileLock)
            {
                if (File.Exists(path))
                {
                    _logger.Debug("Deleting cache '{0}' of repository '{1}'", path, repository.Name);
                    File.Delete(path);
                }
            }
        }
    }
}
