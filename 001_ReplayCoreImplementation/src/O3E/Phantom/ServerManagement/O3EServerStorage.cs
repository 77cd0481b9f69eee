/*
 * Keeps servers in a concurrent map keyed by Guid and reports each successful add and delete
 * through ItemAdded and ItemDeleted. The map owns its servers: deleting one disposes it before the
 * event fires. Clear and Dispose delete every entry one at a time, so each removal raises its own
 * ItemDeleted. The indexer setter writes straight into the map, raising no event and disposing
 * nothing it overwrites.
 */
namespace Replay.Core.Implementation.O3E.Phantom.ServerManagement
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;

    using Replay.Core.Contracts;
    using Replay.Core.Contracts.O3E.Phantom;
    using Replay.Core.Contracts.O3E.Phantom.ServerManagement;
    using Replay.Common.Implementation.Utilities.CollectionAlgorithms;

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "I like storage")]
    public class O3EServerStorage : IO3EServerStorage
    {
        private readonly ConcurrentDictionary<Guid, IO3EServer> _pool;

        public O3EServerStorage()
        {
            _pool = new ConcurrentDictionary<Guid, IO3EServer>();
        }

        public event EventHandler<ItemChangedEventArgs<Guid>> ItemAdded;

        public event EventHandler<ItemChangedEventArgs<Guid>> ItemDeleted;

        public IEnumerable<Guid> Keys { get { return _pool.Keys; } }

        public IEnumerable<IO3EServer> Values { get { return _pool.Values; } }

        public IO3EServer this[Guid key]
        {
            get
            {
                // A key that isn't held throws InvalidOperationException with a localized message,
                // rather than the dictionary's KeyNotFoundException.
                if (ContainsKey(key))
                {
                    return _pool[key];
                }

                throw new InvalidOperationException(O3ELocalization.ServerInformationMissing);
            }

            set
            {
                _pool[key] = value;
            }
        }

        public void Add(Guid key, IO3EServer value)
        {
            // With a duplicate key, TryAdd fails, so the server already held stays in place and no
            // event is raised.
            if (_pool.TryAdd(key, value))
            {
                TriggerEvent(ItemAdded, key);
            }
        }

        public void Delete(Guid key)
        {
            IO3EServer valueToDelete;
            // A missing key does nothing. For a held key, the server is disposed before
            // ItemDeleted fires, so handlers receive the id of a server that is already disposed.
            if (_pool.TryRemove(key, out valueToDelete))
            {
                valueToDelete.Dispose();
                TriggerEvent(ItemDeleted, key);
            }
        }

        public void Clear()
        {
            _pool.ForEach(x => Delete(x.Key));
        }

        public bool ContainsKey(Guid key)
        {
            return _pool.ContainsKey(key);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Clear();
            }
        }

        private void TriggerEvent(EventHandler<ItemChangedEventArgs<Guid>> handler, Guid itemId)
        {
            if (handler != null)
            {
                handler(this, new ItemChangedEventArgs<Guid> { ItemId = itemId });
            }
        }
    }
}
