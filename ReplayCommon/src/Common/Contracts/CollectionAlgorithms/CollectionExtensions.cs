using System;
using System.Collections.Generic;

namespace Replay.Common.Contracts.CollectionAlgorithms
{
    /// <summary>
    /// Helpers over collections of data contracts. ForEach and IsNullOrEmpty of sequences live in
    /// Replay.Common.Implementation.Utilities.CollectionAlgorithms and are not repeated here.
    /// </summary>
    public static class CollectionExtensions
    {
        /// <summary>Adds every item of items to the collection, in order.</summary>
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            if (collection == null)
            {
                throw new ArgumentNullException(nameof(collection));
            }

            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }

            var list = collection as List<T>;
            if (list != null)
            {
                list.AddRange(items);
                return;
            }

            foreach (var item in items)
            {
                collection.Add(item);
            }
        }

        /// <summary>True for a null or empty string.</summary>
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }
}
