/*
 * Declares creation of a staging area storage from an internal repository and its repository file
 * system.
 */
using System.Linq;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.Repositories.FileAbstraction
{
    public interface IStagingAreaStorageFactory
    {
        IStagingAreaStorage Create(IDvmRepositoryInternal repository, IRepositoryFileSystem repositoryFileSystem);
    }
}
