using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.BackupStorage;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Exceptions;
using Replay.Core.Implementation.CloudStorage;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using PhantomIO3ERepository = Replay.Core.Contracts.O3E.Phantom.IO3ERepository;

namespace Replay.Core.Implementation.Repositories
{
    public sealed class RepositoriesStorage : IRepositoriesStorage
    {
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        // All error repository statuses.
        private static readonly HashSet<RepositoryStatus> ErrorRepositoryStatuses = new HashSet<RepositoryStatus>
        {
            RepositoryStatus.Warn,
            RepositoryStatus.Error,
            RepositoryStatus.OnVbr,
            RepositoryStatus.Offline,
        };

        /// <summary>
        /// Keyed by repository.Id. Every view below reads this dictionary directly instead of a
        /// copy.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, IRepository> _pool = new ConcurrentDictionary<Guid, IRepository>();
        private bool _disposed;

        /// <summary>
        /// Releases unmanaged resources and performs other cleanup operations before the IRepositoriesStorage is reclaimed by garbage collection.
        /// </summary>
        ~RepositoriesStorage()
        {
            // With disposing false, Dispose does nothing. The finalizer neither raises events nor
            // disposes repositories.
            Dispose(false);
        }

        #region Events

        /// <summary>
        /// Raised once for a single add and once for a whole batch from AddRange.
        /// </summary>
        public event EventHandler <RepositoryEventArgs> RepositoryAdded;
        /// <summary>
        /// Always preceded by RepositoryDetached for the same id.
        /// </summary>
        public event EventHandler <RepositoryEventArgs> RepositoryDeleted;
        /// <summary>
        /// Raised by Remove, Delete, Clear and Dispose.
        /// </summary>
        public event EventHandler <RepositoryEventArgs> RepositoryDetached;

        #endregion

        #region Properties

        /// <summary>
        /// Gets all storage repositories (without filter).
        /// </summary>
        public IRepositoriesDictionary<IRepository> AllRepositories => new RepositoriesDictionary<IRepository>(_pool, x => true);

        /// <summary>
        /// Gets all protection storage repositories (not replicated only).
        /// </summary>
        public IRepositoriesDictionary<IRepository> AllProtectionRepositories => new RepositoriesDictionary<IRepository>(_pool, x => !x.IsReplicationOnly);

        /// <summary>
        /// Gets all replicated only storage repositories.
        /// </summary>
        public IRepositoriesDictionary<IRepository> AllReplicationOnlyRepositories => new RepositoriesDictionary<IRepository>(_pool, x => x.IsReplicationOnly);

        /// <summary>
        /// Gets all offline repositories.
        /// </summary>
        public IRepositoriesDictionary<IRepository> OfflineRepositories => new RepositoriesDictionary<IRepository>(_pool, x => x.Status == RepositoryStatus.Offline);

        /// <summary>
        /// Gets all error repositories.
        /// </summary>
        public IRepositoriesDictionary<IRepository> ErrorRepositories => new RepositoriesDictionary<IRepository>(_pool, x => ErrorRepositoryStatuses.Contains(x.Status));

        /// <summary>
        /// Gets all DVM repositories.
        /// </summary>
        public IRepositoriesDictionary<IDvmRepository> DvmRepositories => new RepositoriesDictionary<IDvmRepository>(_pool, x => x is IDvmRepository);

        /// <summary>
        /// Gets all DVM protection repositories (not replicated only).
        /// </summary>
        public IRepositoriesDictionary<IDvmRepository> DvmProtectionRepositories => new RepositoriesDictionary<IDvmRepository>(_pool, x => x is IDvmRepository && !x.IsReplicationOnly);

        /// <summary>
        /// Gets all DVM replicated only repositories.
        /// </summary>
        public IRepositoriesDictionary<IDvmRepository> DvmReplicationOnlyRepositories => new RepositoriesDictionary<IDvmRepository>(_pool, x => x is IDvmRepository && x.IsReplicationOnly);

        /// <summary>
        /// Gets all DVM offline repositories.
        /// </summary>
        public IRepositoriesDictionary<IDvmRepository> DvmOfflineRepositories => new RepositoriesDictionary<IDvmRepository>(_pool, x => x is IDvmRepository && x.Status == RepositoryStatus.Offline);

        /// <summary>
        /// Gets all DVM error repositories.
        /// </summary>
        public IRepositoriesDictionary<IDvmRepository> DvmErrorRepositories => new RepositoriesDictionary<IDvmRepository>(_pool, x => x is IDvmRepository && ErrorRepositoryStatuses.Contains(x.Status));

        /// <summary>
        /// Gets all O3E repositories.
        /// </summary>
        public IRepositoriesDictionary<IO3ERepository> O3ERepositories => new RepositoriesDictionary<IO3ERepository>(_pool, x => x is IO3ERepository);

        /// <summary>
        /// Gets all O3E offline repositories.
        /// </summary>
        public IRepositoriesDictionary<IO3ERepository> O3EOfflineRepositories => new RepositoriesDictionary<IO3ERepository>(_pool, x => x is IO3ERepository && x.Status == RepositoryStatus.Offline);

        /// <summary>
        /// Gets all O3E error repositories.
        /// </summary>
        public IRepositoriesDictionary<IO3ERepository> O3EErrorRepositories => new RepositoriesDictionary<IO3ERepository>(_pool, x => x is IO3ERepository && ErrorRepositoryStatuses.Contains(x.Status));

        /// <summary>
        /// Gets all O3E Phantom repositories.
        /// </summary>
        public IRepositoriesDictionary<PhantomIO3ERepository> O3EPhantomRepositories => new RepositoriesDictionary<PhantomIO3ERepository>(_pool, x => x is PhantomIO3ERepository);

        /// <summary>
        /// Gets all O3E Phantom offline repositories.
        /// </summary>
        public IRepositoriesDictionary<PhantomIO3ERepository> O3EPhantomOfflineRepositories => new RepositoriesDictionary<PhantomIO3ERepository>(_pool, x => x is PhantomIO3ERepository && x.Status == RepositoryStatus.Offline);

        /// <summary>
        /// Gets all O3E Phantom error repositories.
        /// </summary>
        public IRepositoriesDictionary<PhantomIO3ERepository> O3EPhantomErrorRepositories => new RepositoriesDictionary<PhantomIO3ERepository>(_pool, x => x is PhantomIO3ERepository && ErrorRepositoryStatuses.Contains(x.Status));

        /// <summary>
        /// Gets all backup repositories.
        /// </summary>
        public IRepositoriesDictionary<IBackupRepository> BackupRepositories => new RepositoriesDictionary<IBackupRepository>(_pool, x => x is IBackupRepository);

        /// <summary>
        /// Gets all backup offline repositories.
        /// </summary>
        public IRepositoriesDictionary<IBackupRepository> BackupOfflineRepositories => new RepositoriesDictionary<IBackupRepository>(_pool, x => x is IBackupRepository && x.Status == RepositoryStatus.Offline);

        /// <summary>
        /// Gets all backup error repositories.
        /// </summary>
        public IRepositoriesDictionary<IBackupRepository> BackupErrorRepositories => new RepositoriesDictionary<IBackupRepository>(_pool, x => x is IBackupRepository && ErrorRepositoryStatuses.Contains(x.Status));

        #endregion

        #region IRepositoriesStorage Implementation

        public void Add(IRepository repository)
        {
            Add(repository, true);
        }

        public void Delete(Guid repositoryId)
        {
            IRepository repository;
            if (_pool.TryRemove(repositoryId, out repository))
            {
                // Detached is always raised before Deleted, so handlers see a deletion as a detach
                // followed by a delete. Nothing is raised when the id is not present.
                FireEvent(RepositoryDetached, new RepositoryEventArgs(new[] { repositoryId }));
                FireEvent(RepositoryDeleted, new RepositoryEventArgs(new[] { repositoryId }));
            }
        }

        public void AddRange(IEnumerable<IRepository> repositories)
        {
            List<Guid> repoIds = new List<Guid>();

            // Each item goes in without its own event. A single RepositoryAdded then carries every
            // id that was passed, and it fires even when the input is empty.
            repositories.ForEach(x =>
            {
                Add(x, false);
                repoIds.Add(x.Id);
            });

            FireEvent(RepositoryAdded, new RepositoryEventArgs(repoIds));
        }

        public void Clear(RepositoryType repositoryType = RepositoryType.All)
        {
            // Iterates over a copy, so removals made during the loop do not touch the sequence
            // being enumerated.
            Dictionary<Guid, IRepository> repos = _pool.ToDictionary(x => x.Key, y => y.Value);

            repos.ForEach(x =>
            {
                // A repository is removed when all the flag bits of its own type are set in
                // repositoryType. Clear goes through Remove, so it raises only RepositoryDetached
                // and never disposes the removed repositories.
                if (repositoryType.HasFlag(x.Value.RepositoryType))
                {
                    Remove(x.Value.Id);
                }
            });
        }

        public void Remove(Guid repositoryId)
        {
            IRepository repository;
            // Unlike Delete, this raises only RepositoryDetached.
            if (_pool.TryRemove(repositoryId, out repository))
            {
                FireEvent(RepositoryDetached, new RepositoryEventArgs(new[] { repositoryId }));
            }
        }

        private void Add(IRepository repository, bool fireEvent)
        {
            // The single & evaluates both sides, so TryAdd always runs even when fireEvent is
            // false. A duplicate id leaves the existing entry in place and raises no event.
            if (_pool.TryAdd(repository.Id, repository) & fireEvent)
            {
                FireEvent(RepositoryAdded, new RepositoryEventArgs(new[] { repository.Id }));
            }
        }

        #endregion

        #region IDisposable Implementation

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // A repeated Dispose call does nothing.
                if (!_disposed)
                {
                    _disposed = true;

                    // Fire detached event for all repositories.
                    _pool.ForEach(x =>
                    {
                        // Detached events are raised before any repository is disposed, so
                        // handlers still get live repositories. The pool keeps its entries
                        // afterwards.
                        FireEvent(RepositoryDetached, new RepositoryEventArgs(new[] { x.Value.Id }));
                    });

                    // Dispose all repositories.
                    _pool.ForEach(x => x.Value.Dispose());
                }
            }
        }

        #endregion

        #region Events Firing

        private void FireEvent<TEventAgrs>(EventHandler <TEventAgrs> eventHandler, TEventAgrs eventAgrs) where TEventAgrs : EventArgs
        {
            if (eventHandler != null)
            {
                // Handlers run synchronously on the caller's thread. An exception from a handler
                // propagates to the caller after the pool has already changed.
                eventHandler(this, eventAgrs);
            }
        }

        #endregion

        #region Repositories Dictionary

        /// <summary>
        /// A live, filtered view over the shared pool. Each member re-applies the filter on every
        /// call, so results follow later adds, removals and status changes. Status-based filters
        /// can give different answers between two calls.
        /// </summary>
        private class RepositoriesDictionary<TRepository> : IRepositoriesDictionary<TRepository>
            where TRepository : class, IRepository
        {
            private readonly Predicate<IRepository> _filter;
            private readonly ConcurrentDictionary<Guid, IRepository> _dictionary;

            #region Constructor

            /// <summary>
            /// Initializes a new instance of the <see cref="RepositoriesDictionary{TRepository}"/> class.
            /// </summary>
            /// <param name="dictionary">The dictionary.</param>
            /// <param name="filterPredicate">The filter predicate.</param>
            public RepositoriesDictionary(ConcurrentDictionary<Guid, IRepository> dictionary, Predicate<IRepository> filterPredicate)
            {
                _filter = filterPredicate;
                _dictionary = dictionary;
            }

            #endregion

            #region IRepositoriesDictionary<TRepository> Implementation

            /// <summary>
            /// Gets the number of elements in the collection.
            /// </summary>
            /// <value>
            /// The count.
            /// </value>
            public int Count => Keys.Count();

            /// <summary>
            /// Gets an enumerable collection that contains the keys in the read-only dictionary.
            /// </summary>
            /// <returns>
            /// An enumerable collection that contains the keys in the read-only dictionary.
            /// </returns>
            public IEnumerable<Guid> Keys => _dictionary.Where(x => _filter(x.Value)).Select(x => x.Key);

            /// <summary>
            /// Gets an enumerable collection that contains the values in the read-only dictionary.
            /// </summary>
            /// <returns>
            /// An enumerable collection that contains the values in the read-only dictionary.
            /// </returns>
            public IEnumerable<TRepository> Values => _dictionary.Values.Where(x => _filter(x)).Cast<TRepository>();

            /// <summary>
            /// Gets the element that has the specified key in the read-only dictionary.
            /// </summary>
            /// <param name="key">The key.</param>
            /// <returns>
            /// The element that has the specified key in the read-only dictionary.
            /// </returns>
            /// <exception cref="RepositoryUnavailableException">
            /// The <paramref name="key"/> is not present in the dictionary.
            /// </exception>
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Expected for cloud repository")]
            public TRepository this[Guid key]
            {
                get
                {
                    TRepository repository;
                    if (TryGetValue(key, out repository))
                    {
                        return repository;
                    }

                    // If the cloud repository was requested allow to return 
                    // it even if it was not added in the storage yet.
                    if (key == global::Cloud.DRaaS.Common.Contracts.Transfer.TransferServiceConstants.CloudRepositoryId)
                    {
                        CloudRepository cloudRepo = new CloudRepository(global::Cloud.DRaaS.Common.Contracts.Transfer.TransferServiceConstants.CloudRepositoryId);
                        // The fallback applies only to views whose TRepository is implemented by
                        // CloudRepository. Other views throw as for any unknown id.
                        if (cloudRepo is TRepository)
                        {
                            string exceptionMessage = string.Format(CultureInfo.InvariantCulture, "Cloud repository was requested. Invalid behavior.");
                            Logger.Warn(exceptionMessage);
                            // The caller owns the returned instance.
                            return (TRepository) (IRepository) cloudRepo;
                        }
                    }

                    string message = SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.RepositoryWithSpecifiedIdDoesNotExist, key);
                    throw new RepositoryUnavailableException(message);
                }
            }

            /// <summary>
            /// Gets the element that has the specified name in the read-only dictionary.
            /// </summary>
            /// <param name="name">The name.</param>
            /// <exception cref="RepositoryUnavailableException">
            /// The <paramref name="name"/> is not present in the dictionary.
            /// </exception>
            public TRepository this[string name]
            {
                get
                {
                    TRepository repository = FindByName(name);
                    // A miss by name throws instead of returning null. Use FindByName to test for
                    // existence.
                    if (repository == null)
                    {
                        string message = SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.RepositoryDoesNotExist, name);
                        throw new RepositoryUnavailableException(message);
                    }

                    return repository;
                }
            }

            /// <summary>
            /// Finds value with a specified name (case ignored).
            /// </summary>
            /// <param name="name">The name.</param>
            /// <returns></returns>
            public TRepository FindByName(string name)
            {
                // Matching is ordinal and ignores case. If several repositories share a name,
                // which one comes first depends on the dictionary's enumeration order, which is
                // not defined. Returns null when nothing matches.
                return Values.FirstOrDefault(x => string.Equals(name, x.Name, StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// Gets the repository with the specified id, or null when this view holds none.
            /// </summary>
            public TRepository GetValueOrDefault(Guid id)
            {
                TRepository value;
                return TryGetValue(id, out value) ? value : null;
            }

            /// <summary>
            /// Returns an enumerator that iterates through a collection.
            /// </summary>
            /// <returns>
            /// An enumerator that can be used to iterate through the collection.
            /// </returns>
            public IEnumerator<KeyValuePair<Guid, TRepository>> GetEnumerator()
            {
                // Pairs are keyed by x.Id, which matches the pool key because Add stores each
                // repository under its own Id.
                return Values.Select(x => new KeyValuePair<Guid, TRepository>(x.Id, x)).GetEnumerator();
            }

            #endregion

            #region IEnumerable Implementation

            /// <summary>
            /// Returns an enumerator that iterates through a collection.
            /// </summary>
            /// <returns>
            /// An <see cref="T:System.Collections.IEnumerator" /> object that can be used to iterate through the collection.
            /// </returns>
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            #endregion

            #region IReadOnlyDictionary<Guid,TRepository> Implementation

            /// <summary>
            /// Determines whether the read-only dictionary contains an element that has the specified key.
            /// </summary>
            /// <param name="key">The key.</param>
            /// <returns>
            /// True if the read-only dictionary contains an element that has the specified key; otherwise, false.
            /// </returns>
            public bool ContainsKey(Guid key)
            {
                return Keys.Contains(key);
            }

            /// <summary>
            /// Gets the value that is associated with the specified key.
            /// </summary>
            /// <param name="key">The key.</param>
            /// <param name="value">When this method returns, the value associated with the specified key, if the key is found; otherwise, the default value for the type of the value parameter. This parameter is passed uninitialized.</param>
            /// <returns>
            /// True if the object that implements the read-only dictionary contains an element that has the specified key; otherwise, false.
            /// </returns>
            public bool TryGetValue(Guid key, out TRepository value)
            {
                IRepository repository;
                bool result = _dictionary.TryGetValue(key, out repository);
                // Returns false when the id is present but the repository is of another type or
                // fails the view's filter.
                value = repository as TRepository;
                // The filter is applied after the type check, so it is never given a repository
                // the view cannot cast.
                return result && value != null && _filter.Invoke(value);
            }

            #endregion
        }

        #endregion
    }
}
