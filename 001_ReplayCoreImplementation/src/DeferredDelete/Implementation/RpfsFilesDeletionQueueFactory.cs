/*
 * Creates a file-backed persistent deletion queue for a repository. The file lives at the path
 * that RpfsFilesDeletionQueueStoragePathProvider returns for that repository.
 */
namespace Replay.Core.Implementation.DeferredDelete.Implementation
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    using Common.Containers.Implementation.Collections;

    using Core.Contracts.Repositories;
    using Core.Implementation.DeferredDelete.Contracts;

    /// <summary>
    /// The RPFS files deletion queue factory.
    /// </summary>
    public sealed class RpfsFilesDeletionQueueFactory : IRpfsFilesDeletionQueueFactory
    {
        #region Public Methods and Operators

        /// <summary>
        /// The create for repository.
        /// </summary>
        /// <param name="repository">
        /// The repository.
        /// </param>
        /// <returns>
        /// The <see cref="IRpfsFilesDeletionQueue"/>.
        /// </returns>
        [SuppressMessage(
            "Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Factory should not dispose the arguments of the factory method")]
        public IRpfsFilesDeletionQueue Create(IDvmRepository repository)
        {
            var deletionQueuePath = RpfsFilesDeletionQueueStoragePathProvider.GetDeletionQueueStoragePathFor(repository);

            // Each call opens new storage over that path. The storage is handed to the queue and
            // is not disposed here.
            var storage = new FilePersistentQueueStorage(deletionQueuePath);
            // Format version 2.0 is passed, together with the storage, to the base
            // PersistentQueue.
            var version = new Version(2, 0);

            return new RpfsFilesDeletionQueue(storage, version);
        }

        #endregion
    }
}
