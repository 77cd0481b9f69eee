/*
 * Builds a new FileVersionDeleteHelper bound to the given repository on every call; nothing is
 * cached or shared between calls.
 */
using Replay.Core.Implementation.DeferredDelete.Contracts;
using Replay.Core.Implementation.Repositories;

namespace Replay.Core.Implementation.DeferredDelete.Implementation
{
    public sealed class FileVersionDeleteHelperFactory : IFileVersionDeleteHelperFactory
    {
        public IFileVersionDeleteHelper Create(IDvmRepositoryInternal repository)
        {
            return new FileVersionDeleteHelper(repository);
        }
    }
}
