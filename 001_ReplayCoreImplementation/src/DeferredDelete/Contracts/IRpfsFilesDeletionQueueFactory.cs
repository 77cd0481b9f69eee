/*
 * Declares a factory that produces an IRpfsFilesDeletionQueue from the public IDvmRepository
 * contract rather than the internal one.
 */
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.DeferredDelete.Contracts
{
    public interface IRpfsFilesDeletionQueueFactory
    {
        IRpfsFilesDeletionQueue Create(IDvmRepository repository);
    }
}
