/*
 * Picks the recovery-points loader for a repository by testing which repository interface it
 * implements, in a fixed order, and gives every loader the same storage, recovery-point factory
 * and volume-image factory.
 */
namespace Replay.Core.Implementation.RecoveryPoints
{
    using System;
    using System.Globalization;
    using Replay.Core.Contracts.BackupStorage;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.Repositories;
    using Replay.Core.Implementation.RecoveryPoints.BackupStorage;
    using DrO3ERecoveryPointsLoader = Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.O3ERecoveryPointsLoader;
    using DrO3ERepository = Replay.Core.Contracts.O3E.IO3ERepository;
    using PhantomO3ERecoveryPointsLoader = Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.Phantom.O3ERecoveryPointsLoader;
    using PhantomO3ERepository = Replay.Core.Contracts.O3E.Phantom.IO3ERepository;

    /// <summary>
    /// Creates the loader of recovery points that suits the kind of a repository.
    /// </summary>
    public class RecoveryPointsLoaderFactory : IRecoveryPointsLoaderFactory
    {
        /// <summary>
        /// These three are shared by every loader this factory creates; the factory holds no other
        /// state.
        /// </summary>
        private readonly IRecoveryPointsStorage _recoveryPointsStorage;
        private readonly IRecoveryPointsFactory _recoveryPointsFactory;
        private readonly IVolumeImageFactory _volumeImageFactory;

        public RecoveryPointsLoaderFactory(IRecoveryPointsStorage recoveryPointsStorage, IRecoveryPointsFactory recoveryPointsFactory, IVolumeImageFactory volumeImageFactory)
        {
            _recoveryPointsStorage = recoveryPointsStorage;
            _recoveryPointsFactory = recoveryPointsFactory;
            _volumeImageFactory = volumeImageFactory;
        }

        /// <summary>
        /// The checks run in the order Dvm, Phantom O3E, DR O3E, backup, and the first match wins;
        /// a repository implementing more than one of these interfaces gets the earlier loader, so
        /// reordering the checks changes which loader such a repository gets.
        /// </summary>
        public IRecoveryPointsLoader Create(IRepository repository)
        {
            // A null repository throws before any type test.
            if (repository == null)
            {
                throw new ArgumentNullException(nameof(repository));
            }

            var dvmRepository = repository as IDvmRepository;
            if (dvmRepository != null)
            {
                return new DvmRecoveryPointLoader(_recoveryPointsStorage, dvmRepository, _recoveryPointsFactory, _volumeImageFactory);
            }

            // Two interfaces are both named IO3ERepository; the aliases at the top tell the
            // Phantom one from the other, and the two loaders are told apart the same way.
            var phantomRepository = repository as PhantomO3ERepository;
            if (phantomRepository != null)
            {
                return new PhantomO3ERecoveryPointsLoader(_recoveryPointsStorage, phantomRepository, _recoveryPointsFactory, _volumeImageFactory);
            }

            var drRepository = repository as DrO3ERepository;
            if (drRepository != null)
            {
                return new DrO3ERecoveryPointsLoader(_recoveryPointsStorage, drRepository, _recoveryPointsFactory, _volumeImageFactory);
            }

            var backupRepository = repository as IBackupRepository;
            if (backupRepository != null)
            {
                return new BackupRecoveryPointsLoader(_recoveryPointsStorage, backupRepository, _recoveryPointsFactory, _volumeImageFactory);
            }

            // Any other kind of repository ends here; the message names its RepositoryType,
            // formatted with the invariant culture.
            throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Recovery points cannot be loaded from a repository of type '{0}'", repository.RepositoryType));
        }
    }
}
