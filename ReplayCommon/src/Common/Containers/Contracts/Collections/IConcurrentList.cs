using System;
using System.Collections.Generic;

namespace Replay.Common.Containers.Contracts.Collections
{
    /// <summary>
    /// A list that many threads may use at once. Every call takes the list's lock; LockForRead/LockForWrite
    /// hold it across several calls (the lock is re-entrant for the thread holding it).
    /// </summary>
    public interface IConcurrentList<T> : IList<T>, IDisposable
    {
        IDisposable LockForRead();

        IDisposable LockForWrite();

        void AddRange(IEnumerable<T> items);

        int RemoveAll(Predicate<T> match);

        /// <summary>Replaces the item equal to the given one by it; false when none is equal.</summary>
        bool UpdateExistingItem(T item);

        /// <summary>A copy of the items taken under the read lock.</summary>
        List<T> ToSnapshot();
    }
}
