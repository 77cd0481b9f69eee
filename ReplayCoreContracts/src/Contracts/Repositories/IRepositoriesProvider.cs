/*
 * Exposes each repository the Core knows as a read-only dictionary keyed by id and also searchable
 * by name, with events for added, deleted and detached repositories. The views are grouped by kind
 * (all, DVM, O3E, O3E Phantom and backup), and each kind has offline and error views. The all and
 * DVM groups also split protection repositories from replication-only ones. The
 * PhantomIO3ERepository alias is needed because two interfaces named IO3ERepository live in
 * different namespaces.
 */
using System;
using Replay.Core.Contracts.BackupStorage;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.Repositories;
using PhantomIO3ERepository = Replay.Core.Contracts.O3E.Phantom.IO3ERepository;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// The repositories the Core knows, as live views filtered by kind and status.
    /// </summary>
    public interface IRepositoriesProvider
    {
        event EventHandler<RepositoryEventArgs> RepositoryAdded;

        event EventHandler<RepositoryEventArgs> RepositoryDeleted;

        event EventHandler<RepositoryEventArgs> RepositoryDetached;

        /// <summary>
        /// Views typed IRepository expose only the common contract. The typed views below give
        /// kind-specific members, such as those of IDvmRepository.
        /// </summary>
        IRepositoriesDictionary<IRepository> AllRepositories { get; }

        IRepositoriesDictionary<IRepository> AllProtectionRepositories { get; }

        IRepositoriesDictionary<IRepository> AllReplicationOnlyRepositories { get; }

        IRepositoriesDictionary<IRepository> OfflineRepositories { get; }

        IRepositoriesDictionary<IRepository> ErrorRepositories { get; }

        IRepositoriesDictionary<IDvmRepository> DvmRepositories { get; }

        IRepositoriesDictionary<IDvmRepository> DvmProtectionRepositories { get; }

        IRepositoriesDictionary<IDvmRepository> DvmReplicationOnlyRepositories { get; }

        IRepositoriesDictionary<IDvmRepository> DvmOfflineRepositories { get; }

        IRepositoriesDictionary<IDvmRepository> DvmErrorRepositories { get; }

        IRepositoriesDictionary<IO3ERepository> O3ERepositories { get; }

        IRepositoriesDictionary<IO3ERepository> O3EOfflineRepositories { get; }

        IRepositoriesDictionary<IO3ERepository> O3EErrorRepositories { get; }

        IRepositoriesDictionary<PhantomIO3ERepository> O3EPhantomRepositories { get; }

        IRepositoriesDictionary<PhantomIO3ERepository> O3EPhantomOfflineRepositories { get; }

        IRepositoriesDictionary<PhantomIO3ERepository> O3EPhantomErrorRepositories { get; }

        IRepositoriesDictionary<IBackupRepository> BackupRepositories { get; }

        IRepositoriesDictionary<IBackupRepository> BackupOfflineRepositories { get; }

        IRepositoriesDictionary<IBackupRepository> BackupErrorRepositories { get; }
    }
}
