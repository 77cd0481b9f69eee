/*
 * Wraps a MongoDB async cursor as a sequence that can be enumerated only once, pulling batches
 * synchronously as items are requested. The enumerator is created lazily on the first
 * GetEnumerator call, and any later call throws. The cursor is released when enumeration reaches
 * its end, when Dispose is called, or when the cancellation token fires, because the constructor
 * registers Dispose with the token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MongoDB.Driver;

namespace Replay.Core.Implementation.Storage
{
    public sealed class DeferredResultCollection<TResult> : IDeferredResultCollection<TResult>
    {
        private readonly Lazy<IEnumerator<TResult>> _enumerator;
        private readonly CancellationToken _cancellationToken;
        private readonly CancellationTokenRegistration _cancellationTokenRegistration;

        private IAsyncCursor<TResult> _asyncCursor;

        public DeferredResultCollection(IAsyncCursor<TResult> asyncCursor, CancellationToken cancellationToken)
            : this()
        {
            _asyncCursor = asyncCursor;

            _cancellationToken = cancellationToken;
            _cancellationTokenRegistration = _cancellationToken.Register(Dispose);
        }

        /// <summary>
        /// Leaves the cursor null, so enumerating a collection built this way yields nothing.
        /// </summary>
        public DeferredResultCollection()
        {
            _enumerator = new Lazy<IEnumerator<TResult>>(CreateEnumerator);
        }

        public IEnumerator<TResult> GetEnumerator()
        {
	        // IsValueCreated is checked before Value is read. The first call therefore creates the
	        // enumerator, and any later call throws, even after the first enumeration has
	        // finished.
	        if (_enumerator.IsValueCreated)
	        {
	            throw new InvalidOperationException("Collection of this type can be enumerated only once");
	        }

            return _enumerator.Value;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
            _cancellationTokenRegistration.Dispose();
            // Clearing the field after disposal means a repeat call does not dispose the cursor a
            // second time, for example when enumeration ends and the token is later cancelled.
            if(_asyncCursor != null)
            {
                _asyncCursor.Dispose();
                _asyncCursor = null;
            }
        }

        private IEnumerator<TResult> CreateEnumerator()
        {
            if (_asyncCursor != null)
            {
                // Blocks on each batch through Result, and the stored token can cancel the fetch.
                // All documents of a batch are yielded before the next batch is requested.
                while (_asyncCursor.MoveNextAsync(_cancellationToken).Result)
                {
                    foreach (var doc in _asyncCursor.Current)
                    {
                        yield return doc;
                    }
                }

                // This is reached only when the cursor runs out. A caller that stops early depends
                // on Dispose or cancellation to release the cursor.
                Dispose();
            }
        }
    }
}
