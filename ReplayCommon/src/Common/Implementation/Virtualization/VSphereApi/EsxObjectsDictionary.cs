/*
 * Keeps inventory objects in a concurrent dictionary keyed by id with case-insensitive ordinal
 * comparison. Readers can look up and enumerate while a refresh adds or replaces objects by their
 * Id and then removes the ones it did not keep.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// The inventory objects of a server by id, safe to read while the server refreshes it.
    /// </summary>
    public class EsxObjectsDictionary : IEsxObjectsDictionary<EsxObjectBase>
    {
        private readonly ConcurrentDictionary<string, EsxObjectBase> _objects = new ConcurrentDictionary<string, EsxObjectBase>(StringComparer.OrdinalIgnoreCase);

        public int Count
        {
            get { return _objects.Count; }
        }

        public EsxObjectBase this[string id]
        {
            get { return _objects[id]; }
        }

        public bool ContainsKey(string id)
        {
            // A null id gives false here and in TryGetValue, because the concurrent dictionary
            // throws on a null key; the indexer has no such guard.
            return id != null && _objects.ContainsKey(id);
        }

        public bool TryGetValue(string id, out EsxObjectBase value)
        {
            value = null;
            return id != null && _objects.TryGetValue(id, out value);
        }

        public void Set(EsxObjectBase esxObject)
        {
            _objects[esxObject.Id] = esxObject;
        }

        public void RemoveAllExcept(ICollection<string> ids)
        {
            // Keys is a snapshot, so entries can be removed while looping; ids is checked with its
            // own comparer, not the dictionary's case-insensitive one.
            foreach (var id in _objects.Keys)
            {
                if (!ids.Contains(id))
                {
                    EsxObjectBase removed;
                    _objects.TryRemove(id, out removed);
                }
            }
        }

        public IEnumerator<KeyValuePair<string, EsxObjectBase>> GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
