namespace Replay.Core.Implementation.Backup.Reader
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// A read of a range of blocks into one buffer that several pipeline stages complete block by
    /// block. Each block is counted once (ProcessBlock) when it is in the buffer; CompleteEvent is
    /// set when every block is counted, or at the first failure, whose exceptions are then kept.
    /// </summary>
    /// <typeparam name="T">The type of the data buffer.</typeparam>
    public class ReadRequest<T> : IDisposable
    {
        /// <summary>
        /// Passed to FailRequest when the failure is not about one block: the whole request fails.
        /// </summary>
        public const long IncompleteBlock = -1;

        private static long _lastRequestId;

        private readonly ManualResetEvent _completeEvent;
        private readonly ConcurrentQueue<Exception> _exceptions = new ConcurrentQueue<Exception>();
        private long _processedBlockCounter;
        private int _failed;
        private int _disposed;

        public ReadRequest(ulong blockOffset, uint blockLength, T dataBuffer)
        {
            BlockOffset = blockOffset;
            BlockLength = blockLength;
            DataBuffer = dataBuffer;
            RequestId = Interlocked.Increment(ref _lastRequestId);
            StarTime = DateTime.UtcNow;
            _processedBlockCounter = blockLength;
            // A request of no blocks is complete at once.
            _completeEvent = new ManualResetEvent(blockLength == 0);
            if (blockLength == 0)
            {
                EndTime = StarTime;
            }
        }

        public ulong BlockOffset { get; private set; }

        public uint BlockLength { get; private set; }

        public T DataBuffer { get; private set; }

        public long RequestId { get; private set; }

        public DateTime StarTime { get; private set; }

        public DateTime EndTime { get; private set; }

        /// <summary>
        /// Gets the number of blocks not yet processed.
        /// </summary>
        public long ProcessedBlockCounter
        {
            get { return Interlocked.Read(ref _processedBlockCounter); }
        }

        public WaitHandle CompleteEvent
        {
            get { return _completeEvent; }
        }

        public bool IsRequestFailed
        {
            get { return Volatile.Read(ref _failed) != 0; }
        }

        public IEnumerable<Exception> Exceptions
        {
            get { return _exceptions.ToArray(); }
        }

        /// <summary>
        /// Counts one block as done; the last one completes the request.
        /// </summary>
        public void ProcessBlock()
        {
            if (Interlocked.Decrement(ref _processedBlockCounter) == 0)
            {
                Complete();
            }
        }

        /// <summary>
        /// Fails the request (the first failure completes it; later ones only add their exception).
        /// </summary>
        /// <param name="exception">What failed.</param>
        /// <param name="blockOffset">The failed block, or IncompleteBlock for the request as a whole.</param>
        public void FailRequest(Exception exception, long blockOffset)
        {
            _exceptions.Enqueue(blockOffset == IncompleteBlock || exception == null
                ? exception ?? new InvalidOperationException("The read request failed.")
                : new InvalidOperationException(string.Format("Failed to read block {0}.", blockOffset), exception));

            if (Interlocked.Exchange(ref _failed, 1) == 0)
            {
                Complete();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _completeEvent.Dispose();
            }
        }

        private void Complete()
        {
            EndTime = DateTime.UtcNow;
            if (Volatile.Read(ref _disposed) == 0)
            {
                _completeEvent.Set();
            }
        }
    }
}
