/*
 * Keeps the newest Limit items in arrival order. Each Enqueue and each change of Limit drops items
 * from the front until the count fits, all under one lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Replay.Common.Containers.Implementation.Collections
{
    /// <summary>
    /// A thread-safe queue that keeps at most Limit items; enqueuing beyond it drops the oldest.
    /// Enumeration works on a copy.
    /// </summary>
    public class LimitedQueue<T> : IEnumerable<T>, IDisposable
    {
        private readonly Queue<T> _queue = new Queue<T>();
        private readonly object _sync = new object();
        private int _limit;

        public LimitedQueue(int limit)
        {
            // Negative limits become 0, and a limit of 0 keeps nothing: each item is dropped as
            // soon as it is enqueued.
            _limit = Math.Max(0, limit);
        }

        public int Limit
        {
            get { return _limit; }
            set
            {
                lock (_sync)
                {
                    _limit = Math.Max(0, value);
                    // Lowering the limit trims at once: going from 5 items to a limit of 2 drops
                    // the 3 oldest.
                    Trim();
                }
            }
        }

        public int Count
        {
            get
            {
                lock (_sync)
                {
                    return _queue.Count;
                }
            }
        }

        public void Enqueue(T item)
        {
            lock (_sync)
            {
                _queue.Enqueue(item);
                // With limit 3, enqueuing a, b, c, d leaves b, c, d.
                Trim();
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            List<T> copy;
            lock (_sync)
            {
                copy = _queue.ToList();
            }
            return copy.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
            lock (_sync)
            {
                // Only empties the queue; it stays usable afterwards.
                _queue.Clear();
            }
        }

        private void Trim()
        {
            while (_queue.Count > _limit)
            {
                _queue.Dequeue();
            }
        }
    }
}
