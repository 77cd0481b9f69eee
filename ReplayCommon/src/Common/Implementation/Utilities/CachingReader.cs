using System;
using System.Collections.Generic;
using System.Linq;

namespace Replay.Common.Implementation.Utilities
{
    /// <summary>
    /// Finds items of a source collection by key and remembers them; an item not yet remembered is
    /// looked up in the source. Removed items must be forgotten with RemoveBy.
    /// </summary>
    public class CachingReader<TKey, TValue>
        where TValue : class
    {
        private readonly IEnumerable<TValue> _source;
        private readonly Func<TValue, TKey> _keySelector;
        private readonly Dictionary<TKey, TValue> _cache = new Dictionary<TKey, TValue>();

        public CachingReader(IEnumerable<TValue> source, Func<TValue, TKey> keySelector)
        {
            _source = source;
            _keySelector = keySelector;
        }

        /// <summary>
        /// The item with the key, or null when the source has none.
        /// </summary>
        public TValue GetBy(TKey key)
        {
            TValue value;
            if (_cache.TryGetValue(key, out value))
            {
                return value;
            }
            value = _source.FirstOrDefault(item => EqualityComparer<TKey>.Default.Equals(_keySelector(item), key));
            if (value != null)
            {
                _cache[key] = value;
            }
            return value;
        }

        public void RemoveBy(TKey key)
        {
            _cache.Remove(key);
        }
    }
}
