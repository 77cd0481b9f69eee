using System.Linq;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Repositories.FileAbstraction.Volume;

namespace Replay.Core.Implementation.Repositories.FileAbstraction
{
    public interface IStagingAreaStorageFactory
    {
        IStagingAreaStorage Create(IDvmRepositoryInternal repository, IRepositoryFileSystem repositoryFileSystem);
    }
}
