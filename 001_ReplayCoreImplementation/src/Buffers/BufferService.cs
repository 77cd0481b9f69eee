/*
 * Lends arrays of record data, record ids and record metadata from one pool per element type, and
 * takes them back when the returned buffer is disposed. A reused array is cleared before it is
 * lent again. Record data buffers hold RecordsPerBuffer records of 8192 bytes, so the default 1024
 * records make 8,388,608 bytes, while id and metadata buffers hold RecordsPerBuffer elements.
 * Beside the pools it keeps one shared buffer of record-data size, created on first need and freed
 * when its retain count falls back to zero.
 */
namespace Replay.Core.Implementation.Buffers
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading;
    using Replay.Common.Containers.Contracts.Buffers;
    using Replay.Common.Containers.Implementation.Buffers;
    using Replay.Core.Contracts.Buffers;
    using Replay.Core.Contracts.DedupeVolumeManager;
    using Replay.Logging;

    /// <summary>
    /// Pools the arrays of record buffers, so that the large arrays of data (8 MB each by default) are allocated once
    /// per concurrent user instead of once per operation.
    /// </summary>
    public class BufferService : IBufferService
    {
        /// <summary>Size of the plain data of one record.</summary>
        public const uint RecordDataSize = 8192;

        /// <summary>Records in one buffer unless told otherwise.</summary>
        public const uint DefaultRecordsPerBuffer = 1024;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Arrays are pooled by element type only, and a bag can hold arrays of any length, so Lend
        /// checks the length of each one it takes.
        /// </summary>
        private readonly ConcurrentDictionary<Type, ConcurrentBag<Array>> _pools = new ConcurrentDictionary<Type, ConcurrentBag<Array>>();
        /// <summary>
        /// Counts the buffers currently out per requester type, up on lend and down on return; a
        /// null requester counts under BufferService.
        /// </summary>
        private readonly ConcurrentDictionary<Type, int> _lentByRequester = new ConcurrentDictionary<Type, int>();
        private readonly object _zeroBufferLock = new object();
        private HGlobalBuffer _zeroBuffer;
        /// <summary>
        /// Counts the RetainZeroBuffer calls not yet matched by ReleaseZeroBuffer; all three
        /// zero-buffer fields change only under _zeroBufferLock.
        /// </summary>
        private int _zeroBufferRetainCount;

        public BufferService()
            : this(DefaultRecordsPerBuffer)
        {
        }

        public BufferService(uint recordsPerBuffer)
        {
            // Zero records would make every lent buffer empty.
            if (recordsPerBuffer == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(recordsPerBuffer));
            }

            RecordsPerBuffer = recordsPerBuffer;
        }

        public uint RecordsPerBuffer { get; }

        public uint BytesPerRecordDataBuffer
        {
            get { return RecordsPerBuffer * RecordDataSize; }
        }

        public IBuffer<byte> GetRecordDataBuffer()
        {
            return GetRecordDataBuffer(null);
        }

        public IBuffer<byte> GetRecordDataBuffer(Type requester)
        {
            return Lend<byte>(BytesPerRecordDataBuffer, requester);
        }

        /// <summary>
        /// A byte buffer of the given length for socket connections: a pooled record data buffer when the length is
        /// <see cref="BytesPerRecordDataBuffer"/>, else a new array that is not pooled (other lengths would push
        /// the pooled arrays out).
        /// </summary>
        /// <summary>
        /// The bytes of one pooled record data buffer.
        /// </summary>
        public uint BufferSize
        {
            get { return BytesPerRecordDataBuffer; }
        }

        public IBuffer<byte> AllocateBuffer(int length)
        {
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            if (length == BytesPerRecordDataBuffer)
            {
                return Lend<byte>((uint)length, null);
            }

            // Any other length gets a fresh array with a no-op return, so disposing it puts
            // nothing in the pool; a length of 0 gives an empty buffer.
            return new PooledBuffer<byte>(new byte[length], () => { });
        }

        public IBuffer<ulong> GetRecordIdsBuffer()
        {
            return GetRecordIdsBuffer(null);
        }

        public IBuffer<ulong> GetRecordIdsBuffer(Type requester)
        {
            return Lend<ulong>(RecordsPerBuffer, requester);
        }

        public IBuffer<RecordMetadata> GetRecordMetadataBuffer()
        {
            return GetRecordMetadataBuffer(null);
        }

        public IBuffer<RecordMetadata> GetRecordMetadataBuffer(Type requester)
        {
            return Lend<RecordMetadata>(RecordsPerBuffer, requester);
        }

        public IBuffer<RecordRawMetadata> GetRecordRawMetadataBuffer(Type requester)
        {
            return Lend<RecordRawMetadata>(RecordsPerBuffer, requester);
        }

        public void RetainZeroBuffer()
        {
            lock (_zeroBufferLock)
            {
                _zeroBufferRetainCount++;
                EnsureZeroBuffer();
            }
        }

        public void ReleaseZeroBuffer()
        {
            lock (_zeroBufferLock)
            {
                // A surplus release only logs, so the count never drops below zero.
                if (_zeroBufferRetainCount == 0)
                {
                    _logger.Warn("The zero buffer was released more often than retained");
                    return;
                }

                _zeroBufferRetainCount--;
                if (_zeroBufferRetainCount == 0 && _zeroBuffer != null)
                {
                    _zeroBuffer.Dispose();
                    _zeroBuffer = null;
                }
            }
        }

        /// <summary>
        /// Creates the buffer if it is missing but leaves the retain count alone, so the returned
        /// wrapper keeps nothing alive. A buffer created here while the count is zero stays until a
        /// later retain and release bring the count back to zero.
        /// </summary>
        public IBuffer GetOrCreateWeakZeroBuffer()
        {
            lock (_zeroBufferLock)
            {
                EnsureZeroBuffer();
                return new HGlobalBufferNoDispose(_zeroBuffer);
            }
        }

        private void EnsureZeroBuffer()
        {
            if (_zeroBuffer == null)
            {
                _zeroBuffer = new HGlobalBuffer(BytesPerRecordDataBuffer);
            }
        }

        private IBuffer<T> Lend<T>(uint length, Type requester)
        {
            var pool = _pools.GetOrAdd(typeof(T), x => new ConcurrentBag<Array>());
            Array array;
            T[] block = null;
            // Takes arrays until one fits; an array of another length is taken out and not put
            // back, so it leaves the pool for good.
            while (block == null && pool.TryTake(out array))
            {
                block = array as T[];
                if (block != null && block.Length != length)
                {
                    block = null;
                }
            }

            if (block == null)
            {
                block = new T[length];
            }
            else
            {
                // A reused array still holds the last borrower's data, so it is cleared; a new
                // array is already all zeros.
                Array.Clear(block, 0, block.Length);
            }

            var holder = requester ?? typeof(BufferService);
            _lentByRequester.AddOrUpdate(holder, 1, (x, count) => count + 1);
            // The return action runs on dispose: it lowers the requester's count and puts this
            // same array back into the bag it came from.
            return new PooledBuffer<T>(block, () =>
            {
                _lentByRequester.AddOrUpdate(holder, 0, (x, count) => count - 1);
                pool.Add(block);
            });
        }

        /// <summary>
        /// A whole pooled array; disposing it gives the array back once.
        /// </summary>
        private sealed class PooledBuffer<T> : IBuffer<T>
        {
            private Action _return;

            public PooledBuffer(T[] block, Action returnToPool)
            {
                Block = block;
                _return = returnToPool;
            }

            public T[] Block { get; }

            public uint Length
            {
                get { return (uint)Block.Length; }
            }

            public uint StartingOffset
            {
                get { return 0; }
            }

            public IBuffer Pin(bool ownsBuffer = true)
            {
                return PinnedBuffer.Create(Block, 0, Block.Length, ownsBuffer ? this : null);
            }

            public void Clear()
            {
                Array.Clear(Block, 0, Block.Length);
            }

            public void Dispose()
            {
                // Swapping the action out for null lets only the first Dispose return the array,
                // even when two threads dispose at once. Without it, the array could enter the
                // pool twice and be lent to two borrowers.
                Interlocked.Exchange(ref _return, null)?.Invoke();
            }
        }
    }
}
