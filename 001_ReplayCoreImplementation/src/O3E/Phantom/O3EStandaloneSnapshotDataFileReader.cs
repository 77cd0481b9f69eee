/*
 * Wraps an IO3EDataFileReader as a snapshot data file reader: both Read overloads pass the buffer,
 * offset and length straight through, and Dispose disposes the wrapped reader.
 */
using System;

using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.O3E.Phantom.Contracts;

namespace Replay.Core.Implementation.O3E.Phantom
{
    internal sealed class O3EStandaloneSnapshotDataFileReader : IO3EJustAnotherLayerOfSnapshotDataFileReader, IDisposable
    {
        private readonly IO3EDataFileReader _reader;

        public O3EStandaloneSnapshotDataFileReader(IO3EDataFileReader reader)
        {
            _reader = reader;
        }

        public ulong Read(IBuffer<byte> buffer, ulong offset, ulong length)
        {
            return _reader.Read(buffer, offset, length);
        }

        public ulong Read(IBuffer buffer, ulong offset, ulong length)
        {
            return _reader.Read(buffer, offset, length);
        }

        public void Dispose()
        {
            // Disposing this wrapper also disposes the reader it was given, so that reader must
            // not be used after the wrapper is disposed.
            _reader.Dispose();
        }
    }
}
