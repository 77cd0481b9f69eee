/*
 * Declares a factory that produces an IRepositoryCleaner for a given IDvmRepositoryInternal
 * repository.
 */
using Replay.Core.Implementation.Repositories;

namespace Replay.Core.Implementation.DeferredDelete.Contracts
{
    public interface IRepositoryCleanerFactory
    {
        IRepositoryCleaner Create(IDvmRepositoryInternal repository);
    }
}
