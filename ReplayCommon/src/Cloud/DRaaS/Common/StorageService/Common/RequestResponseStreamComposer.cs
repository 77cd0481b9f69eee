using System;
using System.IO;
using Cloud.Common.Communication.Wcf;
using Replay.Common.Containers.Contracts.Memory;

namespace Cloud.DRaaS.Common.StorageService.Common
{
    /// <summary>
    /// Puts the arguments of a storage service request into the bytes sent, and takes the result out of the bytes of
    /// the response. Data blocks that the deduplicator has seen in the window go as references.
    /// </summary>
    public class RequestResponseStreamComposer
    {
        private readonly DataStreamDeduplicator _deduplicator;
        private readonly IMemoryAllocator _memoryAllocator;

        public RequestResponseStreamComposer(DataStreamDeduplicator deduplicator, IMemoryAllocator memoryAllocator)
        {
            _deduplicator = deduplicator;
            _memoryAllocator = memoryAllocator;
        }

        public byte[] ComposeRequest(params object[] arguments)
        {
            return BinarySerializer.Serialize(arguments ?? new object[0]);
        }

        /// <summary>
        /// A data block as it goes in a request: its bytes when it is new (the service numbers new blocks in the order
        /// they come, as the deduplicator does), else the number of the same block sent before.
        /// </summary>
        public object ComposeDataBlock(byte[] block)
        {
            long blockNumber;
            var earlier = _deduplicator.FindOrRemember(block, out blockNumber);
            return earlier >= 0 ? (object)earlier : block;
        }

        public T DecomposeResponse<T>(byte[] response)
        {
            if (response == null || response.Length == 0)
                return default(T);
            return BinarySerializer.Deserialize<T>(response);
        }
    }
}
