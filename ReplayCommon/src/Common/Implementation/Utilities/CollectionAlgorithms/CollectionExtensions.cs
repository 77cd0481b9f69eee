using System;
using System.Collections.Generic;
using System.Linq;

namespace Replay.Common.Implementation.Utilities.CollectionAlgorithms
{
    /// <summary>
    /// Small helpers over sequences and dictionaries.
    /// </summary>
    public static class CollectionExtensions
    {
        /// <summary>
        /// Runs the action on each item as the sequence is read and passes the item on (the items
        /// themselves, changed by the action).
        /// </summary>
        public static IEnumerable<T> Apply<T>(this IEnumerable<T> source, Action<T> action)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            return source.Select(item =>
            {
                action(item);
                return item;
            });
        }

        /// <summary>Runs the action on every item, in order.</summary>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            foreach (var item in source)
            {
                action(item);
            }
        }

        /// <summary>The index of the first item that matches the predicate, or -1 when none does.</summary>
        public static int IndexOf<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (predicate == null)
            {
                throw new ArgumentNullException(nameof(predicate));
            }

            var index = 0;
            foreach (var item in source)
            {
                if (predicate(item))
                {
                    return index;
                }

                index++;
            }

            return -1;
        }

        /// <summary>A list that holds the one item.</summary>
        public static List<T> WrapToList<T>(this T item)
        {
            return new List<T> { item };
        }

        /// <summary>Items that occur more than once, each named once, in the order of their first repeat.</summary>
        public static IEnumerable<T> Duplicates<T>(this IEnumerable<T> source)
        {
            return Duplicates(source, EqualityComparer<T>.Default);
        }

        /// <summary>Items that occur more than once, each named once, in the order of their first repeat.</summary>
        public static IEnumerable<T> Duplicates<T>(this IEnumerable<T> source, IEqualityComparer<T> comparer)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            var seen = new HashSet<T>(comparer);
            var reported = new HashSet<T>(comparer);
            foreach (var item in source)
            {
                if (!seen.Add(item) && reported.Add(item))
                {
                    yield return item;
                }
            }
        }

        /// <summary>The value under key, or the default of its type when the key is absent.</summary>
        public static TValue GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key)
        {
            return GetValueOrDefault(dictionary, key, default(TValue));
        }

        /// <summary>The value under key, or defaultValue when the key is absent.</summary>
        public static TValue GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue)
        {
            if (dictionary == null)
            {
                throw new ArgumentNullException(nameof(dictionary));
            }

            TValue value;
            return dictionary.TryGetValue(key, out value) ? value : defaultValue;
        }

        /// <summary>
        /// A concurrent dictionary of the items, keyed and valued by the selectors; a repeated key throws.
        /// </summary>
        public static System.Collections.Concurrent.ConcurrentDictionary<TKey, TValue> ToConcurrentDictionary<TSource, TKey, TValue>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector, Func<TSource, TValue> valueSelector)
        {
            var result = new System.Collections.Concurrent.ConcurrentDictionary<TKey, TValue>();
            foreach (var item in source)
            {
                if (!result.TryAdd(keySelector(item), valueSelector(item)))
                {
                    throw new ArgumentException("An item with the same key has already been added.");
                }
            }
            return result;
        }
    }
}
