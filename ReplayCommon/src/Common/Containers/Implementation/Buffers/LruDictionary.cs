/*
 * Maps each key to a node of a linked list ordered by use, newest first, so lookup, move-to-front
 * and removal of the oldest take constant time. Every member holds _lock for its whole run. Add
 * evicts the last node when the dictionary is full, and a removed, evicted, replaced or cleared
 * value is disposed if it implements IDisposable.
 */
using System;
using System.Collections.Generic;

namespace Replay.Common.Containers.Implementation.Buffers
{
    /// <summary>
    /// A dictionary of at most capacity entries that forgets the least recently used entry to make room. Values
    /// that are disposable are disposed when they are forgotten, replaced or cleared. Thread-safe.
    /// </summary>
    public sealed class LruDictionary<TKey, TValue> : IDisposable
    {
        private readonly object _lock = new object();
        private readonly int _capacity;
        private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> _entries;
        /// <summary>
        /// Holds the same pairs as _entries; the first node is the most recently used and the last
        /// is the next to be evicted.
        /// </summary>
        private readonly LinkedList<KeyValuePair<TKey, TValue>> _usage = new LinkedList<KeyValuePair<TKey, TValue>>();

        public LruDictionary(uint capacity)
        {
            if (capacity == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }

            _capacity = (int)capacity;
            // Presized to capacity, since Add never lets the count go above it.
            _entries = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>((int)capacity);
        }

        public int Count
        {
            get
            {
                lock (_lock)
                {
                    return _entries.Count;
                }
            }
        }

        /// <summary>Adds or replaces the value under key and makes it the most recently used.</summary>
        public void Add(TKey key, TValue value)
        {
            lock (_lock)
            {
                LinkedListNode<KeyValuePair<TKey, TValue>> node;
                if (_entries.TryGetValue(key, out node))
                {
                    // The node is unlinked and a new one added at the front below, because the
                    // pair it holds cannot change and the value may.
                    _usage.Remove(node);
                    _entries.Remove(key);
                    // Adding the same value again keeps it alive; only a different old value is
                    // disposed.
                    if (!ReferenceEquals(node.Value.Value, value))
                    {
                        DisposeValue(node.Value.Value);
                    }
                }
                else if (_entries.Count >= _capacity)
                {
                    // The key is new and the dictionary is full: with capacity 2 holding A then B
                    // (B newest), adding C evicts A.
                    var oldest = _usage.Last;
                    _usage.RemoveLast();
                    _entries.Remove(oldest.Value.Key);
                    DisposeValue(oldest.Value.Value);
                }

                _entries[key] = _usage.AddFirst(new KeyValuePair<TKey, TValue>(key, value));
            }
        }

        /// <summary>Finds the value under key and makes it the most recently used.</summary>
        public bool TryGetValue(TKey key, out TValue value)
        {
            lock (_lock)
            {
                LinkedListNode<KeyValuePair<TKey, TValue>> node;
                if (!_entries.TryGetValue(key, out node))
                {
                    value = default(TValue);
                    return false;
                }

                // Moving the found node to the front is what makes a read count as use.
                _usage.Remove(node);
                _usage.AddFirst(node);
                value = node.Value.Value;
                return true;
            }
        }

        public bool Remove(TKey key)
        {
            lock (_lock)
            {
                LinkedListNode<KeyValuePair<TKey, TValue>> node;
                if (!_entries.TryGetValue(key, out node))
                {
                    return false;
                }

                _usage.Remove(node);
                _entries.Remove(key);
                DisposeValue(node.Value.Value);
                return true;
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                foreach (var entry in _usage)
                {
                    DisposeValue(entry.Value);
                }

                _usage.Clear();
                _entries.Clear();
            }
        }

        public void Dispose()
        {
            // Dispose only clears, so the dictionary stays usable afterwards.
            Clear();
        }

        private static void DisposeValue(TValue value)
        {
            (value as IDisposable)?.Dispose();
        }
    }
}
