namespace Replay.Core.Contracts.Buffers
{
    using System;
    using Replay.Common.Containers.Contracts.Buffers;
    using Replay.Core.Contracts.DedupeVolumeManager;

    /// <summary>
    /// Hands out pooled buffers sized for <see cref="RecordsPerBuffer"/> records of 8192 bytes; disposing a buffer
    /// returns it to the pool. The requester type names who holds a buffer, for diagnostics.
    /// Also the byte allocator of socket connections (<see cref="IBufferAllocator{T}.AllocateBuffer"/>).
    /// </summary>
    public interface IBufferService : IBufferAllocator<byte>
    {
        /// <summary>Records that one buffer holds.</summary>
        uint RecordsPerBuffer { get; }

        /// <summary>Bytes of a record data buffer: <see cref="RecordsPerBuffer"/> times 8192.</summary>
        uint BytesPerRecordDataBuffer { get; }

        IBuffer<byte> GetRecordDataBuffer();

        IBuffer<byte> GetRecordDataBuffer(Type requester);

        IBuffer<ulong> GetRecordIdsBuffer();

        IBuffer<ulong> GetRecordIdsBuffer(Type requester);

        IBuffer<RecordMetadata> GetRecordMetadataBuffer();

        IBuffer<RecordMetadata> GetRecordMetadataBuffer(Type requester);

        IBuffer<RecordRawMetadata> GetRecordRawMetadataBuffer(Type requester);

        /// <summary>Keeps the shared zero buffer alive until the matching <see cref="ReleaseZeroBuffer"/>.</summary>
        void RetainZeroBuffer();

        void ReleaseZeroBuffer();

        /// <summary>The shared buffer of <see cref="BytesPerRecordDataBuffer"/> zero bytes; disposing it does not free it.</summary>
        IBuffer GetOrCreateWeakZeroBuffer();
    }
}
