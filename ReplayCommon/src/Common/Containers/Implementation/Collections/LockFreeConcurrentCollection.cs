/*
 * Keeps items in an array that is never changed once published. Add and Remove build a new array
 * from the current one and swap it in with a compare-and-exchange, retrying when another thread
 * swapped first. Count, Contains, CopyTo and enumeration work on whichever array they read. Each
 * change copies the whole array, so it costs time in proportion to the size.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Replay.Common.Containers.Implementation.Collections
{
    /// <summary>
    /// A collection that many threads may change and read without locks: every change swaps in a new
    /// array (copy on write), and enumeration walks the array current when it started.
    /// </summary>
    public class LockFreeConcurrentCollection<T> : ICollection<T>
    {
        /// <summary>
        /// Starts as an empty array rather than null, so readers need no null check; every access
        /// goes through Volatile or Interlocked.
        /// </summary>
        private T[] _items = new T[0];

        public int Count
        {
            get { return Volatile.Read(ref _items).Length; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public void Add(T item)
        {
            Change(items =>
            {
                var result = new T[items.Length + 1];
                Array.Copy(items, result, items.Length);
                result[items.Length] = item;
                return result;
            });
        }

        public bool Remove(T item)
        {
            // Set on each run of the lambda, so after retries it matches the array that was
            // finally swapped in.
            bool removed = false;
            Change(items =>
            {
                int index = Array.IndexOf(items, item);
                removed = index >= 0;
                if (!removed)
                {
                    return items;
                }

                var result = new T[items.Length - 1];
                Array.Copy(items, 0, result, 0, index);
                Array.Copy(items, index + 1, result, index, items.Length - index - 1);
                return result;
            });

            return removed;
        }

        public void Clear()
        {
            Interlocked.Exchange(ref _items, new T[0]);
        }

        public bool Contains(T item)
        {
            return Array.IndexOf(Volatile.Read(ref _items), item) >= 0;
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            Volatile.Read(ref _items).CopyTo(array, arrayIndex);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)Volatile.Read(ref _items)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// The change function may run once per lost race, so it must build a new array and not
        /// alter the one it gets; returning that same array means no change and skips the swap.
        /// </summary>
        private void Change(Func<T[], T[]> change)
        {
            while (true)
            {
                T[] current = Volatile.Read(ref _items);
                T[] changed = change(current);
                if (ReferenceEquals(changed, current) || ReferenceEquals(Interlocked.CompareExchange(ref _items, changed, current), current))
                {
                    return;
                }
            }
        }
    }
}
