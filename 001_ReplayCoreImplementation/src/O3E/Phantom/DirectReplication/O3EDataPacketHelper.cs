/*
 * Converts data packets to and from a byte stream whose layout is the raw header struct followed
 * by the payload. DataPacketToStream exposes a packet's existing buffer as a stream, so the result
 * reads header and payload in one pass. StreamToDataPacket reads that layout back: header first,
 * then everything left in the stream goes into the payload area of a newly allocated packet.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Replay.Common.Containers.Contracts.Memory;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Containers.Implementation.Memory;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data;


namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    public static class O3EDataPacketHelper
    {
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Disposed elsewhere")]
        public static Stream DataPacketToStream(O3EDataPacket dataPacket)
        {
            // A packet without a buffer yields an empty MemoryStream rather than null.
            if (dataPacket.ContentBuffer != null)
                return new FastMemoryStream(dataPacket.ContentBuffer, false);
            else
                return new MemoryStream();
        }

        /// <summary>
        /// The header size is computed once and used both as the read length and as the payload
        /// offset.
        /// </summary>
        private static readonly unsafe uint _serializableDataPacketSize = (uint)sizeof (O3ESerializableDataPacketWithoutPayload);

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It is disposed by client code")]
        public static unsafe O3EDataPacket StreamToDataPacket(Stream stream, IMemoryAllocator memoryAllocator)
        {
            O3EDataPacket dataPacket = null;
            try
            {
                var header = new byte[_serializableDataPacketSize];
                // The array is pinned because its address is reinterpreted as a header pointer
                // below.
                using (var buffer = header.Pin())
                {
                    var totalRead = 0;
                    // Stream.Read may return fewer bytes than asked, so reading loops until the
                    // whole header arrives or the stream ends.
                    while(totalRead < _serializableDataPacketSize)
                    {
                        var read = stream.Read(header, totalRead, (int)(_serializableDataPacketSize - totalRead));
                        if (read <= 0)
                            break;

                        totalRead += read;
                    }

                    // An empty stream leaves dataPacket null, and null is returned.
                    if (totalRead > 0)
                    {
                        var headerPointer = (O3ESerializableDataPacketWithoutPayload*)(buffer.Ptr.ToPointer());
                        dataPacket = new O3EDataPacket(headerPointer, memoryAllocator);
                    
                        if (dataPacket.PacketHeader->MessageHeader.PayloadLength != 0)
                        {
                            // This buffer covers only the payload region, starting right after the
                            // header and PayloadLength bytes long, so copying into it fills the
                            // packet's own buffer.
                            using (var payload = memoryAllocator.TransformBuffer<byte>(dataPacket.ContentBuffer, _serializableDataPacketSize, (uint)dataPacket.PacketHeader->MessageHeader.PayloadLength))
                            {
                                using (var payloadStream = new FastMemoryStream(payload, false))
                                {
                                    // Everything remaining in the source stream is copied, not
                                    // just PayloadLength bytes.
                                    stream.CopyTo(payloadStream);
                                }
                            }
                        }
                    }
                }

                return dataPacket;
            }
            catch (Exception)
            {
                // A packet created before the failure is disposed so its buffer is not left
                // allocated, and the exception is rethrown unchanged.
                if (dataPacket != null)
                    dataPacket.Dispose();

                throw;
            }
        }
    }
}
