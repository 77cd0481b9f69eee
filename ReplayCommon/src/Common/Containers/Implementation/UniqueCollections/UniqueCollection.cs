/*
 * Pairs a hash set, which uses the given comparer to decide whether an item is already present,
 * with a list that keeps items in the order they were first added. Each operation takes the one
 * lock so that the set and the list change together, and enumeration copies the list under that
 * lock.
 */
using System.Collections;
using System.Collections.Generic;

using Replay.Common.Containers.Contracts.UniqueCollections;

namespace Replay.Common.Containers.Implementation.UniqueCollections
{
    /// <summary>
    /// Holds each item once, in the order of first addition; safe to use from several threads.
    /// </summary>
    public class UniqueCollection<T> : IUniqueCollection<T>
    {
        private readonly object _lock = new object();
        private readonly List<T> _items = new List<T>();
        private readonly HashSet<T> _set;

        public UniqueCollection()
            : this(EqualityComparer<T>.Default)
        {
        }

        public UniqueCollection(IEqualityComparer<T> comparer)
        {
            _set = new HashSet<T>(comparer);
        }

        public int Count
        {
            get
            {
                lock (_lock)
                {
                    return _items.Count;
                }
            }
        }

        public bool Add(T item)
        {
            lock (_lock)
            {
                // A rejected duplicate leaves the list untouched, so the list holds each item
                // once.
                if (!_set.Add(item))
                {
                    return false;
                }

                _items.Add(item);
                return true;
            }
        }

        public bool Contains(T item)
        {
            lock (_lock)
            {
                return _set.Contains(item);
            }
        }

        public bool Remove(T item)
        {
            lock (_lock)
            {
                // An item missing from the set is not in the list either, so the list is searched
                // only on a hit.
                if (!_set.Remove(item))
                {
                    return false;
                }

                _items.Remove(item);
                return true;
            }
        }

        /// <summary>
        /// Enumerates a snapshot, so the collection may change meanwhile.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            List<T> snapshot;
            lock (_lock)
            {
                snapshot = new List<T>(_items);
            }

            return snapshot.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
