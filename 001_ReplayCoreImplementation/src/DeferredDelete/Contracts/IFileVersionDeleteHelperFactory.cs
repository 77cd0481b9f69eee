/*
 * Declares a factory that produces an IFileVersionDeleteHelper from a given IDvmRepositoryInternal
 * repository.
 */
using Replay.Core.Implementation.Repositories;

namespace Replay.Core.Implementation.DeferredDelete.Contracts
{
    public interface IFileVersionDeleteHelperFactory
    {
        IFileVersionDeleteHelper Create(IDvmRepositoryInternal repository);
    }
}
