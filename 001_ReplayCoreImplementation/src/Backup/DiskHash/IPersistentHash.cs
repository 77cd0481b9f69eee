/*
 * Declares a disposable dictionary-like store with add, lookup, update, remove and clear, a ulong
 * count, and an event raised when a record is deleted.
 */
using System;

namespace Replay.Core.Implementation.Backup.DiskHash
{
    public interface IPersistentHash<in TKey, TValue> : IDisposable
    {
        event EventHandler<PersistentHashEventArgs> RecordDeleted;

        ulong Count { get; }

        bool Contains(TKey key);

        bool TryGetValue(TKey key, out TValue value);

        void Add(TKey key, TValue value);

        bool Remove(TKey key);

        void Update(TKey key, TValue value);

        void Clear();
    }
}
