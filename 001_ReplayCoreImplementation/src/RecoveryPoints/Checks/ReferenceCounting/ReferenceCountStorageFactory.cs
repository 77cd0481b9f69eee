/*
 * Picks the reference count storage class from the access mode and returns a new, uninitialized
 * instance, so callers still have to call InitializeStorage before using it.
 */
using System;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.RecoveryPoints.Checks.ReferenceCounting
{
    public class ReferenceCountStorageFactory : IReferenceCountStorageFactory
    {
        #region IReferenceCountStorageFactory Members

        public IReferenceFileStorage CreateStorage(IRepositoryFile repositoryFile,
            FileStorageConfiguration configuration, FileStorageAccessMode accessMode)
        {
            switch (accessMode)
            {
                case FileStorageAccessMode.MemoryMappedFile:
                {
                    return new MemoryMappedFileStorage(repositoryFile, configuration);
                }

                case FileStorageAccessMode.FileStream:
                {
                    return new FileStreamStorage(repositoryFile, configuration);
                }

                // Any other access mode value throws NotImplementedException rather than falling
                // back to one of the two storages.
                default:
                {
                    throw new NotImplementedException();
                }
            }
        }

        #endregion
    }
}
