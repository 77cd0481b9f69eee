/*
 * Holds one message as a single allocated buffer: a fixed-size header struct at the start,
 * followed immediately by the payload bytes. Both constructors size the buffer as header size plus
 * payload length and then put a header into it. The payload is not filled here; callers write or
 * read it through PayloadPtr. Disposing the packet releases the buffer.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Containers.Contracts.Memory;


namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    public class O3EDataPacket : IDisposable
    {
        public ITypedBuffer<byte> ContentBuffer { get; set; }

        bool _disposed;

        [SuppressMessage("Microsoft.Design", "CA1045:DoNotPassTypesByReference", MessageId = "0#", Justification = "Why?")]
        public unsafe O3EDataPacket(ref RpcMessageHeader header, int payloadSize, IMemoryAllocator memoryAllocator)
        {
            // The MessageHeader is written through the PacketHeader getter, so the buffer must be
            // allocated first; the header's other fields are left as the allocator returned them.
            ContentBuffer = memoryAllocator.AllocateTypedBuffer<byte>(GetContentSize(payloadSize));
            PacketHeader->MessageHeader = header;
        }

        public unsafe O3EDataPacket(O3ESerializableDataPacketWithoutPayload* header, IMemoryAllocator memoryAllocator)
        {
            // The size comes from the incoming header's PayloadLength, and the setter then copies
            // the whole header struct into the new buffer, not just MessageHeader.
            ContentBuffer = memoryAllocator.AllocateTypedBuffer<byte>(GetContentSize((int)header->MessageHeader.PayloadLength));
            PacketHeader = header;
        }

        private static unsafe uint GetContentSize(int payloadSize)
        {
            // Negative sizes are rejected, and so are sizes whose sum with the header would exceed
            // int.MaxValue; for a header of H bytes, payloadSize int.MaxValue - H is the largest
            // accepted.
            if (payloadSize < 0 || payloadSize > int.MaxValue - sizeof(O3ESerializableDataPacketWithoutPayload))
                throw new ArgumentOutOfRangeException("payloadSize", payloadSize, "Payload length is out of range");

            return (uint)(sizeof(O3ESerializableDataPacketWithoutPayload) + payloadSize);
        }

        public unsafe O3ESerializableDataPacketWithoutPayload* PacketHeader
        {
            // The getter returns null when there is no buffer; the setter assumes one exists and
            // copies the pointed-to struct by value.
            get { return (O3ESerializableDataPacketWithoutPayload*)(ContentBuffer == null ? null : ContentBuffer.Ptr.ToPointer()); }
            set { *(O3ESerializableDataPacketWithoutPayload*)ContentBuffer.Ptr.ToPointer() = *value; }
        }

        public unsafe IntPtr PayloadPtr
        {
            get
            {
                // With a zero-length payload the buffer is exactly header-sized, so this returns
                // IntPtr.Zero.
                if (ContentBuffer != null && ContentBuffer.Size > sizeof(O3ESerializableDataPacketWithoutPayload))
                    return IntPtr.Add(ContentBuffer.Ptr, sizeof(O3ESerializableDataPacketWithoutPayload));
                else
                    return IntPtr.Zero;
            }
        }

        #region Dispose pattern

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The _disposed flag makes repeated Dispose calls release the buffer only once.
            if (disposing && !_disposed)
            {
                if (ContentBuffer != null)
                    ContentBuffer.Dispose();

                _disposed = true;
            }
        }

        #endregion
    }
}
