using System.Collections.Generic;

namespace Replay.Common.Containers.Contracts.UniqueCollections
{
    /// <summary>
    /// A collection that holds each item once and keeps the order in which items were first added.
    /// </summary>
    public interface IUniqueCollection<T> : IEnumerable<T>
    {
        int Count { get; }

        /// <summary>
        /// Adds the item unless it is already held; tells whether it was added.
        /// </summary>
        bool Add(T item);

        bool Contains(T item);

        bool Remove(T item);
    }
}
