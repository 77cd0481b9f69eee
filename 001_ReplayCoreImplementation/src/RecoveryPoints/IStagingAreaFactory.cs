/*
 * Builds a staging area for a repository from its file system and a white-labeling service, all
 * three supplied by the caller.
 */
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Repositories;

namespace Replay.Core.Implementation.RecoveryPoints
{
    public interface IStagingAreaFactory
    {
        IStagingArea Create(IDvmRepositoryInternal repository, IRepositoryFileSystem repositoryFileSystem, IWhiteLabelingService whiteLabelingService);
    }
}
