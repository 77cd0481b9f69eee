// Stand-in for the (Phantom) O3E storage server client library's snapshot writer: writes a snapshot's data through
// a data file writer (kept in memory by the stand-in O3EDataFile); stored records written raw land as they are, at
// their block offsets.
using System;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.Storage;

namespace Replay.Common.O3E.Phantom.Implementation
{
    /// <summary>
    /// Each write, flush and dispose takes one lock and throws ObjectDisposedException once
    /// disposed, except that a repeated Dispose returns quietly. Write passes byte offsets through
    /// as given, while WriteRaw turns block numbers into bytes, so block 3 becomes offset 24576.
    /// Dispose closes the data file writer and, when one was given, the pipeline, which is
    /// otherwise unused; Encrypt and Device are only stored.
    /// </summary>
    public class SnapshotWriter : ISnapshotWriter
    {
        public const uint BlockSize = 8192;

        private readonly object _lock = new object();
        private readonly IO3EDataFileWriter _writer;
        private readonly IO3ERecordProcessingPipeline _pipeline;
        private bool _disposed;

        public SnapshotWriter(IO3EDataFileWriter writer, IO3ERecordProcessingPipeline pipeline, bool encrypt, IO3EDevice device)
        {
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }
            _writer = writer;
            _pipeline = pipeline;
            Encrypt = encrypt;
            Device = device;
        }

        public bool Encrypt { get; private set; }

        public IO3EDevice Device { get; private set; }

        public ulong SnapshotFileScid { get; set; }

        public void Write(IBuffer buffer, ulong offset, uint length)
        {
            lock (_lock)
            {
                CheckDisposed();
                _writer.Write(buffer, offset, length);
            }
        }

        public void Write(IBuffer<byte> buffer, ulong offset, uint length)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }
            lock (_lock)
            {
                CheckDisposed();
                using (var pinned = buffer.Pin(false))
                {
                    _writer.Write(pinned, offset, length);
                }
            }
        }

        public void WriteRaw(IBuffer buffer, ulong blockOffset, uint blockLength)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }
            lock (_lock)
            {
                CheckDisposed();
                // A stored record may be shorter than the blocks it covers; only its bytes are written.
                ulong length = Math.Min((ulong)buffer.Size, (ulong)blockLength * BlockSize);
                _writer.Write(buffer, blockOffset * BlockSize, length);
            }
        }

        public void Flush()
        {
            lock (_lock)
            {
                CheckDisposed();
                _writer.Flush();
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                _writer.Dispose();
                if (_pipeline != null)
                {
                    _pipeline.Dispose();
                }
            }
        }

        private void CheckDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }
    }
}
