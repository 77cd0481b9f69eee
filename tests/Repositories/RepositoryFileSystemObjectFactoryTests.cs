/*
 * Tests RepositoryFileSystemObjectFactory.CreateDirectory with a fake caching service and fake
 * repositories whose cache parameters turn the file system cache on or off. With the cache on, the
 * root's node comes from ReadCachedRepositoryData and each child's node from its parent's cached
 * subdirectories. With it off, plain directories are made and the caching service is never called.
 */
using System;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Caching;
using Replay.Core.Implementation.Repositories;
using Replay.Core.Implementation.Repositories.Caching;
using Replay.Core.Implementation.Repositories.FileAbstraction;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    /// <summary>
    /// The file system objects of a DVM repository: caching ones when its file system cache is on, taking their
    /// cache nodes from their parent's.
    /// </summary>
    public class RepositoryFileSystemObjectFactoryTests
    {
        [Fact]
        public void WithTheCacheOnASubdirectoryTakesItsNodeFromTheParentsCache()
        {
            var repository = Repository(cacheEnabled: true);
            var rootNode = new CachedDirectory(1);
            var childNode = new CachedDirectory(7);
            // The cached tree holds the root, id 1, with a single child, id 7; id 9 has no node.
            rootNode.Subdirectories.Add(childNode);
            var cachingService = new Fake<IRepositoryFileSystemCachingService>().Returns("ReadCachedRepositoryData", rootNode);
            var factory = new RepositoryFileSystemObjectFactory(cachingService.Object);

            // A null parent marks the root, whose node is read from the caching service.
            var root = (CachingDirectory)factory.CreateDirectory(repository, null, 1);
            var child = (CachingDirectory)factory.CreateDirectory(repository, root, 7);
            var unknown = (CachingDirectory)factory.CreateDirectory(repository, root, 9);

            Assert.Same(rootNode, root.CachedDirectory);
            Assert.Same(childNode, child.CachedDirectory);
            // A directory missing from its parent's cache gets a new node with its own id, 9, and
            // that node is not added to the parent's subdirectories.
            Assert.Equal(9UL, unknown.CachedDirectory.Id);
            Assert.DoesNotContain(unknown.CachedDirectory, rootNode.Subdirectories);
        }

        [Fact]
        public void WithTheCacheOffDirectoriesAreNotCachedAndTheCacheIsNotRead()
        {
            var cachingService = new Fake<IRepositoryFileSystemCachingService>();
            var factory = new RepositoryFileSystemObjectFactory(cachingService.Object);

            var directory = factory.CreateDirectory(Repository(cacheEnabled: false), null, 1);

            Assert.IsNotType<CachingDirectory>(directory);
            // Calls is empty, so not even ReadCachedRepositoryData ran.
            Assert.Empty(cachingService.Calls);
        }

        /// <summary>
        /// Only the cache flag varies; the cache data path is a fixed value both tests share.
        /// </summary>
        private static IDvmRepositoryInternal Repository(bool cacheEnabled)
        {
            return new Fake<IDvmRepositoryInternal>()
                .Returns("GetRepositoryCacheParameters", new RepositoryCacheParameters { FileSystemCacheEnabled = cacheEnabled })
                .Returns("get_RepositoryCacheDataPath", "/tmp/cache.bin").Object;
        }
    }
}
