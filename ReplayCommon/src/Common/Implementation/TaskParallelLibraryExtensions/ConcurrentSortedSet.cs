/*
 * Wraps a SortedSet behind a ReaderWriterLockSlim: Count and Contains take the read lock, so they
 * may run together, while Add and Remove take the write lock, which shuts out all other access.
 * Dispose releases the lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Replay.Common.Implementation.TaskParallelLibraryExtensions
{
    /// <summary>
    /// A sorted set that several threads may read and fill at once; reads share a lock, writes take it alone.
    /// </summary>
    public sealed class ConcurrentSortedSet<T> : IDisposable
    {
        /// <summary>
        /// This set is only touched while _lock is held.
        /// </summary>
        private readonly SortedSet<T> _set;
        /// <summary>
        /// With NoRecursion, a thread that enters the lock again while holding it gets
        /// LockRecursionException, so no member here calls another locking member.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

        public ConcurrentSortedSet()
        {
            _set = new SortedSet<T>();
        }

        /// <summary>
        /// The comparer decides both the order and which items count as equal for Add, Contains and
        /// Remove.
        /// </summary>
        public ConcurrentSortedSet(IComparer<T> comparer)
        {
            _set = new SortedSet<T>(comparer);
        }

        public int Count
        {
            get
            {
                _lock.EnterReadLock();
                try
                {
                    return _set.Count;
                }
                finally
                {
                    _lock.ExitReadLock();
                }
            }
        }

        /// <summary> Adds the item; returns false when it was there already. </summary>
        public bool Add(T item)
        {
            // The write lock waits until no reader or writer holds the lock.
            _lock.EnterWriteLock();
            try
            {
                return _set.Add(item);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        public bool Contains(T item)
        {
            _lock.EnterReadLock();
            try
            {
                return _set.Contains(item);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        public bool Remove(T item)
        {
            _lock.EnterWriteLock();
            try
            {
                return _set.Remove(item);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// After this, entering the lock throws ObjectDisposedException, so every member fails.
        /// </summary>
        public void Dispose()
        {
            _lock.Dispose();
        }
    }
}
