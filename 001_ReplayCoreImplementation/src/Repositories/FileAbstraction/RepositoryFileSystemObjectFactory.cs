/*
 * Creates directory, file and file version objects for a repository. Caching implementations are
 * chosen only when the repository exposes the internal interface and has file system caching
 * enabled. Cached entries for children are looked up in the parent's cached tree, while a root
 * directory's tree is read from the repository's cache data path. Preparing for mount and
 * preparing for delete both only clear the cached file system. Each file version that is created
 * refreshes its file's modification date whenever it raises Updated.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Repositories.Caching;
using Replay.Core.Contracts.Repositories.Caching;

namespace Replay.Core.Implementation.Repositories.FileAbstraction
{
    public class RepositoryFileSystemObjectFactory : IRepositoryFileSystemObjectFactory
    {
        private readonly IRepositoryFileSystemCachingService _repositoryFileSystemCachingService;

        public RepositoryFileSystemObjectFactory(IRepositoryFileSystemCachingService repositoryFileSystemCachingService)
        {
            _repositoryFileSystemCachingService = repositoryFileSystemCachingService;
        }

        public void PrepareRepositoryFileSystemForMount(IDvmRepository repository)
        {
            _repositoryFileSystemCachingService.CleanupCachedRepositoryFileSystem(repository);
        }

        public void PrepareRepositoryFileSystemForDelete(IDvmRepository repository)
        {
            _repositoryFileSystemCachingService.CleanupCachedRepositoryFileSystem(repository);
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
         Justification = "It's factory, the object will be disposed later.")]
        public IDirectory CreateDirectory(IDvmRepository repository, IDirectory parent, ulong rpfsFileId)
        {
            IDirectory d;

            var internalRepository = repository as IDvmRepositoryInternal;
            // The caching branch needs both the internal interface and the enabled cache flag;
            // otherwise a plain Directory is built.
            if (internalRepository != null && internalRepository.GetRepositoryCacheParameters().FileSystemCacheEnabled)
            {
                var repositoryCacheDataPath = repository.RepositoryCacheDataPath;
                
                // For a root directory, the tree is read by id from the cache data path, and the
                // result is null if the stored data is not a CachedDirectory. For a child, the
                // entry comes from the parent's cached tree.
                var cachedDirectory = parent == null ? _repositoryFileSystemCachingService.ReadCachedRepositoryData(repositoryCacheDataPath, rpfsFileId) as CachedDirectory : GetCachedDirectory(parent, rpfsFileId);
                d = new CachingDirectory(internalRepository, parent, rpfsFileId, cachedDirectory);
            }
            else
            {
                d = new Directory(internalRepository, parent, rpfsFileId);
            }
            return d;
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
          Justification = "It's factory the object will be disposed later.")]
        public IFile CreateFile(IDvmRepository repository, IDirectory parent, ulong rpfsFileId)
        {
            var internalRepository = repository as IDvmRepositoryInternal;

            // The caching file receives its id through the CachedFile entry, not as a separate
            // argument.
            var f = internalRepository != null && internalRepository.GetRepositoryCacheParameters().FileSystemCacheEnabled ?
                (File)new CachingFile(internalRepository, parent, GetCachedFile(parent, rpfsFileId)) : new File(internalRepository, parent, rpfsFileId);
            
            return f;
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
        Justification = "fileVersion should be disposed later")]
        public IFileVersion CreateFileVersion(IDvmRepository repository, IFile file, ulong rpfsFileId, ulong baseRpfsFileId = 0)
        {
            var internalRepository = repository as IDvmRepositoryInternal;
            var fileVersion = new FileVersion(internalRepository, file, rpfsFileId, baseRpfsFileId);
            // The handler passes a one-element list holding this version's Number; for example,
            // version 3 refreshes the file with {3}.
            fileVersion.Updated += (sender, args) => file.RefreshModificationDate(new List<ulong> { fileVersion.Number });

            return fileVersion;
        }

        private static CachedDirectory GetCachedDirectory(IDirectory parent, ulong id)
        {
            var cachingDirectory = parent as CachingDirectory;
            // The parent must be a CachingDirectory. SingleOrDefault throws if two subdirectory
            // entries share the id, and when none matches, a new entry for the id is created.
            var cachedDirectory = cachingDirectory.CachedDirectory.Subdirectories.SingleOrDefault(x => x.Id == id) ?? new CachedDirectory(id);
            return cachedDirectory;
        }

        private static CachedFile GetCachedFile(IDirectory parent, ulong id)
        {
            var cachingDirectory = parent as CachingDirectory;
            // The same lookup is done over the parent's cached files: more than one match throws,
            // and no match gives a new CachedFile for the id.
            var cachedFile = cachingDirectory.CachedDirectory.Files.SingleOrDefault(x => x.Id == id) ?? new CachedFile(id);
            return cachedFile;
        }        
    }
}
