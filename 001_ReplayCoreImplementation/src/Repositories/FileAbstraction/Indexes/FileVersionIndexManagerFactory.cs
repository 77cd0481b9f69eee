/*
 * Builds a FileVersionIndexManager for a repository and deletion queue, handing every manager the
 * single index entries map service received at construction.
 */
namespace Replay.Core.Implementation.Repositories.FileAbstraction.Indexes
{
    public class FileVersionIndexManagerFactory : IFileVersionIndexManagerFactory
    {
        private IIndexEntriesMapService _indexEntriesMapService;

        public FileVersionIndexManagerFactory(IIndexEntriesMapService indexEntriesMapService)
        {
            _indexEntriesMapService = indexEntriesMapService;
        }

        /// <summary>
        /// Each call returns a new manager and nothing is cached, so two calls for one repository
        /// give separate instances.
        /// </summary>
        public IFileVersionIndexManager CreateIndexManager(IDvmRepositoryInternal repository, 
            DeferredDelete.Contracts.IRpfsFilesDeletionQueue deletionQueue)
        {
            return new FileVersionIndexManager(repository, deletionQueue, _indexEntriesMapService);
        }
    }
}
