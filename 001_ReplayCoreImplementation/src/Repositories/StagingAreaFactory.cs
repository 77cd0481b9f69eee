/*
 * Builds an IStagingArea for one DVM repository by asking the injected storage factory for storage
 * over the repository and its file system, then wrapping that storage in a StagingArea.
 */
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Repositories.FileAbstraction;

namespace Replay.Core.Implementation.Repositories
{
    public class StagingAreaFactory : IStagingAreaFactory
    {
        private readonly IStagingAreaStorageFactory _stagingAreaStorageFactory;

        public StagingAreaFactory(IStagingAreaStorageFactory stagingAreaStorageFactory)
        {
            _stagingAreaStorageFactory = stagingAreaStorageFactory;
        }

        public IStagingArea Create(IDvmRepositoryInternal repository, IRepositoryFileSystem repositoryFileSystem, IWhiteLabelingService whiteLabelingService)
        {
            // Each call returns a new StagingArea.
            return new StagingArea(_stagingAreaStorageFactory.Create(repository, repositoryFileSystem));
        }
    }
}
