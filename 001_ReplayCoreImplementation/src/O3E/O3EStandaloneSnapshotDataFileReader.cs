/*
 * Wraps a data file reader as a snapshot data file reader, passing every read and the disposal
 * straight through to it.
 */
using System;
using Replay.Common.O3E.Contracts;

namespace Replay.Core.Implementation.O3E
{
    sealed class O3EStandaloneSnapshotDataFileReader : IO3EJustAnotherLayerOfSnapshotDataFileReader
    {
        private readonly IO3EDataFileReader _reader;

        public O3EStandaloneSnapshotDataFileReader(IO3EDataFileReader reader)
        {
            _reader = reader;
        }

        /// <summary>
        /// Both overloads forward buffer, offset and length unchanged and return the inner reader's
        /// count.
        /// </summary>
        public UInt64 Read(Replay.Common.Containers.Contracts.Buffers.IBuffer<Byte> buffer, UInt64 offset, UInt64 length)
        {
            return _reader.Read(buffer, offset, length);
        }
        
        public UInt64 Read(Replay.Common.Containers.Contracts.Buffers.IBuffer buffer, UInt64 offset, UInt64 length)
        {
            return _reader.Read(buffer, offset, length);
        }

        public void Dispose()
        {
            // The wrapper owns the inner reader, so the inner reader must not be used after this.
            _reader.Dispose();
        }

    }
}
