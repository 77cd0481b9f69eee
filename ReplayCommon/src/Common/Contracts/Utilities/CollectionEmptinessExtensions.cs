using System.Collections.Generic;

namespace Replay.Common.Contracts.Utilities
{
    /// <summary>
    /// Emptiness check of a collection.
    /// </summary>
    public static class CollectionEmptinessExtensions
    {
        /// <summary>True for a null or empty collection.</summary>
        public static bool IsNullOrEmpty<T>(this ICollection<T> collection)
        {
            return collection == null || collection.Count == 0;
        }
    }
}
