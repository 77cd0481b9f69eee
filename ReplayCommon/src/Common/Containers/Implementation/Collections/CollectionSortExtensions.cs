using System;
using System.Collections.Generic;
using System.Linq;

namespace Replay.Common.Containers.Implementation.Collections
{
    /// <summary>
    /// Reordering of a sequence by a dependency between its items.
    /// </summary>
    public static class CollectionSortExtensions
    {
        /// <summary>
        /// Moves items ahead of the items they depend on, keeping the given order otherwise: the result is
        /// filled from its end, an item x is placed only when <paramref name="dependsOnAny"/>(the items not
        /// placed yet but x, x) is false. For volume images newest first with "depends on its previous image",
        /// each chain stays newest first. Items caught in a circular dependency keep their order at the start.
        /// </summary>
        public static IList<T> BubbleSort<T>(this IEnumerable<T> source, Func<ICollection<T>, T, bool> dependsOnAny)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            if (dependsOnAny == null)
            {
                throw new ArgumentNullException("dependsOnAny");
            }

            var remaining = source.ToList();
            var result = new List<T>(remaining.Count);
            while (remaining.Count > 0)
            {
                int index = remaining.FindLastIndex(x =>
                {
                    var others = new List<T>(remaining);
                    others.Remove(x);
                    return !dependsOnAny(others, x);
                });

                if (index < 0)
                {
                    result.InsertRange(0, remaining);
                    break;
                }

                result.Insert(0, remaining[index]);
                remaining.RemoveAt(index);
            }

            return result;
        }
    }
}
