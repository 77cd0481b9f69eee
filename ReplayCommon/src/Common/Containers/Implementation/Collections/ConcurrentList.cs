/*
 * Wraps a List<T> so that each operation runs under one ReaderWriterLockSlim, with reads shared
 * and changes exclusive. LockForRead and LockForWrite are public, so a caller can hold the lock
 * across several calls. Recursion is allowed, and a thread holding the write or upgradeable lock
 * can call the reading members. Enumeration copies the items under the read lock, so a loop sees a
 * fixed snapshot and is free to change the list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Replay.Common.Containers.Contracts.Collections;

namespace Replay.Common.Containers.Implementation.Collections
{
    /// <summary>
    /// A list guarded by a re-entrant reader/writer lock. Enumeration walks a copy taken under the read lock.
    /// </summary>
    public class ConcurrentList<T> : IConcurrentList<T>
    {
        private readonly List<T> _items;
        /// <summary>
        /// Recursion support lets a thread that holds LockForWrite call Add and the other changing
        /// members without a LockRecursionException.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        public ConcurrentList()
        {
            _items = new List<T>();
        }

        public ConcurrentList(int capacity)
        {
            _items = new List<T>(capacity);
        }

        public ConcurrentList(IEnumerable<T> items)
        {
            _items = new List<T>(items);
        }

        public int Count
        {
            get
            {
                using (LockForRead())
                {
                    return _items.Count;
                }
            }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public T this[int index]
        {
            get
            {
                using (LockForRead())
                {
                    return _items[index];
                }
            }

            set
            {
                using (LockForWrite())
                {
                    _items[index] = value;
                }
            }
        }

        public IDisposable LockForRead()
        {
            // The returned releaser then releases nothing, so disposing it leaves the outer lock
            // held.
            if (_lock.IsWriteLockHeld || _lock.IsUpgradeableReadLockHeld)
            {
                // A thread holding the write lock may read without taking the read lock.
                return new Releaser(null);
            }

            _lock.EnterReadLock();
            return new Releaser(_lock.ExitReadLock);
        }

        public IDisposable LockForWrite()
        {
            // A thread that holds only the read lock and calls this gets a LockRecursionException
            // from ReaderWriterLockSlim. A caller holding LockForRead must therefore not call any
            // changing member.
            _lock.EnterWriteLock();
            return new Releaser(_lock.ExitWriteLock);
        }

        public void Add(T item)
        {
            using (LockForWrite())
            {
                _items.Add(item);
            }
        }

        public void AddRange(IEnumerable<T> items)
        {
            using (LockForWrite())
            {
                _items.AddRange(items);
            }
        }

        public void Insert(int index, T item)
        {
            using (LockForWrite())
            {
                _items.Insert(index, item);
            }
        }

        public bool Remove(T item)
        {
            using (LockForWrite())
            {
                return _items.Remove(item);
            }
        }

        public void RemoveAt(int index)
        {
            using (LockForWrite())
            {
                _items.RemoveAt(index);
            }
        }

        public int RemoveAll(Predicate<T> match)
        {
            using (LockForWrite())
            {
                return _items.RemoveAll(match);
            }
        }

        public List<T> FindAll(Predicate<T> match)
        {
            using (LockForRead())
            {
                return _items.FindAll(match);
            }
        }

        public bool UpdateExistingItem(T item)
        {
            using (LockForWrite())
            {
                // Finds the first item that is equal by Equals and overwrites it with the given
                // instance, which matters when equality compares only part of the item. Returns
                // false and changes nothing when no item matches.
                var index = _items.IndexOf(item);
                if (index < 0)
                {
                    return false;
                }

                _items[index] = item;
                return true;
            }
        }

        public void Clear()
        {
            using (LockForWrite())
            {
                _items.Clear();
            }
        }

        public bool Contains(T item)
        {
            using (LockForRead())
            {
                return _items.Contains(item);
            }
        }

        public int IndexOf(T item)
        {
            using (LockForRead())
            {
                return _items.IndexOf(item);
            }
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            using (LockForRead())
            {
                _items.CopyTo(array, arrayIndex);
            }
        }

        /// <summary>
        /// This is a shallow copy: the items themselves are shared with the list.
        /// </summary>
        public List<T> ToSnapshot()
        {
            using (LockForRead())
            {
                return new List<T>(_items);
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Because of the snapshot, changes made during a foreach, from this or another thread,
            // neither throw nor show up in the loop.
            return ToSnapshot().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
            // After this, any locking call fails with ObjectDisposedException from
            // ReaderWriterLockSlim.
            _lock.Dispose();
        }

        private sealed class Releaser : IDisposable
        {
            private Action _release;

            public Releaser(Action release)
            {
                _release = release;
            }

            public void Dispose()
            {
                // Exchange empties the action, so disposing the same releaser twice releases the
                // lock only once.
                var release = Interlocked.Exchange(ref _release, null);
                release?.Invoke();
            }
        }
    }
}
