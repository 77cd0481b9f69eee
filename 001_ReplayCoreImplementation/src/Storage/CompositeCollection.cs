/*
 * Chains several sequences into one lazily concatenated sequence and disposes only the parts that
 * were added as IDeferredResultCollection. Each GetEnumerator call builds a new Concat chain over
 * the parts in the order they were added.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Replay.Core.Implementation.Storage
{
    public sealed class CompositeCollection<T> : IDeferredResultCollection<T>
    {
        private readonly List<IDisposable> _disposables = new List<IDisposable>();
        private readonly List<IEnumerable<T>> _enumerables = new List<IEnumerable<T>>();

        public void Add(IEnumerable<T> enumerable)
        {
            _enumerables.Add(enumerable);
        }

        public void Add(IDeferredResultCollection<T> deferredResultCollection)
        {
            // Deferred collections are tracked for Dispose as well as enumeration; the plain
            // enumerables from the other overload are only enumerated.
            _enumerables.Add(deferredResultCollection);
            _disposables.Add(deferredResultCollection);
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Aggregate without a seed throws InvalidOperationException when no part has been
            // added, so an empty composite cannot be enumerated.
            return _enumerables.Aggregate((results, enumerable) => results.Concat(enumerable)).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
            foreach (var disposable in _disposables)
            {
                disposable.Dispose();
            }
        }
    }
}
