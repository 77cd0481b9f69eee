/*
 * Remembers, for each block hash, the index entry that says where the block was written, up to a
 * fixed number of hashes. When full, it drops the hash used least recently. The dictionary finds a
 * hash's node in the usage list in constant time, and the list keeps the order of use, most recent
 * first. Both lookups and adds move a node to the front, and one lock covers both structures so
 * they always hold the same keys.
 */
using System;
using System.Collections.Generic;
using Replay.Core.Implementation.Backup.Writer;

namespace Replay.Core.Implementation.Backup
{
    /// <summary>
    /// The deduplication cache of an archive job: where in the archive a block with a given hash
    /// was already written. When full, it forgets the block used least recently.
    /// </summary>
    public sealed class DataBlockCache : IDataBlockCache
    {
        private readonly object _lock = new object();
        private readonly int _capacity;
        /// <summary>
        /// Maps each hash to its node in _usage, so a hit can be moved to the front without
        /// searching the list.
        /// </summary>
        private readonly Dictionary<ulong, LinkedListNode<KeyValuePair<ulong, IndexEntryMetadata>>> _entries;
        private readonly LinkedList<KeyValuePair<ulong, IndexEntryMetadata>> _usage = new LinkedList<KeyValuePair<ulong, IndexEntryMetadata>>();

        public DataBlockCache(int capacity)
        {
            if (capacity <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }

            _capacity = capacity;
            _entries = new Dictionary<ulong, LinkedListNode<KeyValuePair<ulong, IndexEntryMetadata>>>();
        }

        public bool TryGetValue(ulong key, out IndexEntryMetadata indexEntry)
        {
            lock (_lock)
            {
                LinkedListNode<KeyValuePair<ulong, IndexEntryMetadata>> node;
                if (!_entries.TryGetValue(key, out node))
                {
                    indexEntry = null;
                    return false;
                }

                // A hit counts as a use. With capacity 2, adding A then B, reading A and then
                // adding C evicts B, not A.
                _usage.Remove(node);
                _usage.AddFirst(node);
                indexEntry = node.Value.Value;
                return true;
            }
        }

        /// <summary>
        /// Adds or replaces the entry of the key, making it the most recently used.
        /// </summary>
        public void Add(ulong key, IndexEntryMetadata indexEntry)
        {
            lock (_lock)
            {
                LinkedListNode<KeyValuePair<ulong, IndexEntryMetadata>> node;
                // Replacing an existing key frees that key's own slot, so it never evicts another
                // entry.
                if (_entries.TryGetValue(key, out node))
                {
                    _usage.Remove(node);
                    _entries.Remove(key);
                }
                else if (_entries.Count >= _capacity)
                {
                    // The tail of _usage is the least recently used entry; its key is stored in
                    // the node so the dictionary entry can be removed too.
                    var oldest = _usage.Last;
                    _usage.RemoveLast();
                    _entries.Remove(oldest.Value.Key);
                }

                _entries[key] = _usage.AddFirst(new KeyValuePair<ulong, IndexEntryMetadata>(key, indexEntry));
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _entries.Clear();
                _usage.Clear();
            }
        }

        public void Dispose()
        {
            Clear();
        }
    }
}
