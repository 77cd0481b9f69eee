namespace Replay.Core.Implementation.DeferredDelete.Implementation
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;

    using Common.Containers.Contracts.Collections;
    using Common.Containers.Implementation.Collections;

    using Core.Contracts.DeferredDelete;
    using Core.Implementation.DeferredDelete.Contracts;

    /// <summary>
    /// The RPFS files deletion queue.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Dispose is implemented in the base class")]
    [SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix", Justification = "This is a queue")]
    public sealed class RpfsFilesDeletionQueue : PersistentQueue<DeleteQueueEntryV2>, IRpfsFilesDeletionQueue
    {
        #region Fields

        /// <summary>
        /// The _current.
        /// </summary>
        private DeleteQueueEntryV2 _current;

        #endregion

        #region Constructors and Destructors
        
        public RpfsFilesDeletionQueue(IPersistentQueueStorage storage, Version version)
            : base(storage, version)
        {
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// The dequeue.
        /// </summary>
        /// <returns>
        /// The <see cref="DeleteQueueEntryV2"/>.
        /// </returns>
        public override DeleteQueueEntryV2 Dequeue()
        {
            // Every read records the returned entry in _current. SetProcessingState and
            // SetAdditionalData act on that entry.
            this._current = base.Dequeue();
            // The barrier publishes _current before another thread calls one of the setters.
            Thread.MemoryBarrier();
            return this._current;
        }

        /// <summary>
        /// The peek.
        /// </summary>
        /// <returns>
        /// The <see cref="DeleteQueueEntryV2"/>.
        /// </returns>
        public override DeleteQueueEntryV2 Peek()
        {
            this._current = base.Peek();
            Thread.MemoryBarrier();
            return this._current;
        }

        /// <summary>
        /// The try peek.
        /// </summary>
        /// <param name="result">
        /// The result.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public override bool TryPeek(out DeleteQueueEntryV2 result)
        {
            var status = base.TryPeek(out result);
            // Assigned even when the peek fails, so _current then holds the default entry.
            this._current = result;
            Thread.MemoryBarrier();
            return status;
        }

        /// <summary>
        /// The set processing state.
        /// </summary>
        /// <param name="newState">
        /// The new state.
        /// </param>
        public void SetProcessingState(DeleteQueueProcessingState newState)
        {
            // Call Peek, TryPeek or Dequeue first. The change applies to the entry they last
            // returned and is written back at the current Head position.
            Thread.MemoryBarrier();
            this._current.State = newState;

            // After disposal only the in-memory entry changes; nothing is written to storage.
            if (!this.Disposed)
            {
                this.Storage.WriteItem(this._current, this.Head);
            }
        }

        /// <summary>
        /// The set additional data.
        /// </summary>
        /// <param name="additionalData">
        /// The additional data.
        /// </param>
        public void SetAdditionalData(ulong additionalData)
        {
            Thread.MemoryBarrier();
            this._current.AdditionalData = additionalData;

            // Same rule as SetProcessingState: there is no storage write once the queue is
            // disposed.
            if (!this.Disposed)
            {
                this.Storage.WriteItem(this._current, this.Head);
            }
        }

        #endregion
    }
}
