/*
 * Creates reference file storage over a repository file with a given configuration and access
 * mode.
 */
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.RecoveryPoints.Checks.ReferenceCounting
{
    public interface IReferenceCountStorageFactory
    {
        IReferenceFileStorage CreateStorage(IRepositoryFile repositoryFile, FileStorageConfiguration configuration, FileStorageAccessMode accessMode);
    }
}
