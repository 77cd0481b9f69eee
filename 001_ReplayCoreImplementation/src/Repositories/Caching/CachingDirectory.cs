/*
 * Extends the repository's Directory so that each specification load and each change to its
 * children is copied into a CachedDirectory node. The nodes of nested caching directories and
 * files are linked into their parent's node, so the tree of cache nodes follows the tree of
 * directories. Only children that are themselves CachingDirectory or CachingFile are mirrored, and
 * other children get base handling alone. Adding skips ids the node already holds, and removing
 * looks the entry up by id.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Repositories.FileAbstraction;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories.Caching
{
    /// <summary>
    /// Directory that mirrors its specification, subdirectories and files into CachedDirectory,
    /// the node of the repository's file system cache. Cache update failures are logged, not
    /// rethrown, so the directory operation itself still completes.
    /// </summary>
    public class CachingDirectory : Directory
    {
        static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public CachingDirectory(
            IDvmRepositoryInternal repository,
            IDirectory parent,
            ulong rpfsFileId,
            CachedDirectory cachedDirectory)
            : base(repository, parent, rpfsFileId)
        {
            // A directory without a cache entry (a root whose cache could not be read) starts an
            // empty one.
            CachedDirectory = cachedDirectory ?? new CachedDirectory(rpfsFileId);
        }

        /// <summary>
        /// The same object that a caching parent's node lists as a subdirectory once this directory
        /// has been added to that parent.
        /// </summary>
        public CachedDirectory CachedDirectory { get; set; }

        public override void LoadDirectorySpecification()
        {
            // The base loads first, so the id and specification copied next are the freshly loaded
            // ones.
            base.LoadDirectorySpecification();
            UpdateCachedSpecification();
        }

        protected override void PrepareDirectoryForLoad()
        {
            // Also refreshed when the base prepares the directory for loading, so the node carries
            // whatever Id and Specification the base has set by then.
            base.PrepareDirectoryForLoad();
            UpdateCachedSpecification();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Cache failures must not fail the directory")]
        internal override void AddSubdirectory(IDirectory subdirectory)
        {
            base.AddSubdirectory(subdirectory);

            // A plain directory has no cache node to link, so only the base bookkeeping applies to
            // it.
            var cachingSubdirectory = subdirectory as CachingDirectory;
            if (cachingSubdirectory == null)
            {
                return;
            }

            try
            {
                // The id check keeps the node list free of duplicates: when the same subdirectory
                // is added twice, the second call leaves the list unchanged.
                if (!CachedDirectory.Subdirectories.Any(x => x.Id == cachingSubdirectory.CachedDirectory.Id))
                {
                    CachedDirectory.Subdirectories.Add(cachingSubdirectory.CachedDirectory);
                }
            }
            catch (Exception exception)
            {
                _logger.WarnException(exception, "Unable to update cached directory data");
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Cache failures must not fail the directory")]
        internal override void AddFile(File file)
        {
            base.AddFile(file);

            var cachingFile = file as CachingFile;
            if (cachingFile == null)
            {
                return;
            }

            try
            {
                // Same duplicate guard for files, keyed by the cached file's id.
                if (!CachedDirectory.Files.Any(x => x.Id == cachingFile.CachedFile.Id))
                {
                    CachedDirectory.Files.Add(cachingFile.CachedFile);
                }
            }
            catch (Exception exception)
            {
                _logger.WarnException(exception, "Unable to update cached directory data");
            }
        }

        internal override bool RemoveSubdirectory(IDirectory subdirectory)
        {
            // Non-short-circuit & so the cache entry is removed even when base removal fails.
            return base.RemoveSubdirectory(subdirectory)
                & RemoveCachedEntry(CachedDirectory.Subdirectories, subdirectory.Id, x => x.Id);
        }

        internal override bool RemoveFile(IFile file)
        {
            // True only when both the base removal and the cache removal succeed; e.g. a file
            // without a cache entry is still removed by the base, but the call returns false.
            return base.RemoveFile(file)
                & RemoveCachedEntry(CachedDirectory.Files, file.Id, x => x.Id);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Cache failures must not fail the directory")]
        private static bool RemoveCachedEntry<T>(Replay.Common.Containers.Implementation.Collections.ConcurrentList<T> entries, ulong id, Func<T, ulong> idOf)
            where T : class
        {
            try
            {
                // Matches by id and then removes the found object, so the entry goes even when the
                // caller's object is a different instance from the cached one.
                var entry = entries.FirstOrDefault(x => idOf(x) == id);
                // A missing entry gives false without touching the list.
                return entry != null && entries.Remove(entry);
            }
            catch (Exception exception)
            {
                _logger.WarnException(exception, "Unable to update cached directory data");
                return false;
            }
        }

        private void UpdateCachedSpecification()
        {
            // The id is copied along with the specification, so the node matches the loaded
            // directory even when it came from a cache or started empty in the constructor.
            CachedDirectory.Id = Id;
            // The as cast stores null instead of throwing when Specification is not a
            // DirectorySpecification.
            CachedDirectory.Specification = Specification as DirectorySpecification;
        }
    }
}
