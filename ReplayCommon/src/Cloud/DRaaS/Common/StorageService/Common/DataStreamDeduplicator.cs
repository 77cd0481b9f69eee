using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Replay.Common.Containers.Contracts.Memory;

namespace Cloud.DRaaS.Common.StorageService.Common
{
    /// <summary>
    /// Remembers the data blocks last sent in requests (by their SHA-256), so that a block sent again within the window
    /// goes as a reference to the earlier one instead of its bytes. The window holds the given number of blocks; the
    /// oldest is forgotten first.
    /// </summary>
    public class DataStreamDeduplicator
    {
        private readonly IMemoryAllocator _memoryAllocator;
        private readonly uint _capacity;
        private readonly Dictionary<string, long> _sentBlocks = new Dictionary<string, long>();
        private readonly Queue<string> _order = new Queue<string>();
        private readonly object _lock = new object();
        private long _nextBlockNumber;

        public DataStreamDeduplicator(IMemoryAllocator memoryAllocator, uint capacity)
        {
            if (capacity == 0)
                throw new ArgumentOutOfRangeException("capacity");

            _memoryAllocator = memoryAllocator;
            _capacity = capacity;
        }

        /// <summary>
        /// The number of the earlier block with the same bytes, or -1 when the block is new (it is remembered then
        /// under the number returned in <paramref name="blockNumber"/>).
        /// </summary>
        public long FindOrRemember(byte[] block, out long blockNumber)
        {
            string key;
            using (var sha = SHA256.Create())
            {
                key = Convert.ToBase64String(sha.ComputeHash(block));
            }

            lock (_lock)
            {
                long existing;
                if (_sentBlocks.TryGetValue(key, out existing))
                {
                    blockNumber = existing;
                    return existing;
                }

                blockNumber = _nextBlockNumber++;
                _sentBlocks.Add(key, blockNumber);
                _order.Enqueue(key);
                if (_order.Count > _capacity)
                    _sentBlocks.Remove(_order.Dequeue());
                return -1;
            }
        }
    }
}
