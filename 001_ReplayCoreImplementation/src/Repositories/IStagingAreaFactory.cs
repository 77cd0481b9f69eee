using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.Repositories
{
    /// <summary>
    /// Opens the staging area of a mounted DVM repository.
    /// </summary>
    public interface IStagingAreaFactory
    {
        IStagingArea Create(IDvmRepositoryInternal repository, IRepositoryFileSystem repositoryFileSystem, IWhiteLabelingService whiteLabelingService);
    }
}
