using System;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.DeferredDelete.Contracts;
using Replay.Core.Implementation.RecoveryPoints.RepositoryOptimization;
using Replay.Core.Implementation.Repositories.FileAbstraction;
using Replay.Core.Implementation.Repositories.FileAbstraction.Data;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;

namespace Replay.Core.Implementation.Repositories
{
    /// <summary>
    /// A DVM repository as seen by its file system objects, jobs and cleaners: the volume,
    /// services and queues behind it.
    /// </summary>
    public interface IDvmRepositoryInternal : IDvmRepository
    {
        IRepositoryCleaner Cleaner { get; }

        /// <summary>
        /// The file system without waiting for a mount to finish; also usable while unmounting.
        /// </summary>
        IRepositoryFileSystem FileSystemInternal { get; }

        IEncryptionKeyService KeyService { get; }

        IBufferService BufferService { get; }

        IDedupeVolumeManager VolumeManager { get; }

        IDedupeVolume Volume { get; }

        /// <summary>
        /// Finds records of the repository by their dedupe keys (raw writes of replicated data).
        /// </summary>
        IRepositoryIndexService IndexService { get; }

        IFileVersionIndexManager FileVersionIndexManager { get; }

        IRpfsFilesDeletionQueue DeletionQueue { get; }

        IFileVersionDataFactory FileVersionDataFactory { get; }

        IRepositoryFileSystemObjectFactory RepositoryFileSystemObjectFactory { get; }

        void ReportFileSystemObjectError(FileSystemObject fileSystemObject, Exception cause);

        IRepositoryOptimizer EmitRepositoryOptimizer(bool forciblyRebuildPlan);
    }
}
