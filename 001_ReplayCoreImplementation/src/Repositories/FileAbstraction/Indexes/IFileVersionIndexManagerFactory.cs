

/*
 * Builds an index manager bound to one DVM repository and its deletion queue.
 */
namespace Replay.Core.Implementation.Repositories.FileAbstraction.Indexes
{
    public interface IFileVersionIndexManagerFactory
    {
        IFileVersionIndexManager CreateIndexManager(IDvmRepositoryInternal repository, DeferredDelete.Contracts.IRpfsFilesDeletionQueue deletionQueue);
    }
}
