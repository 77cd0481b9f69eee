/*
 * Exposes a fixed unmanaged buffer as a seekable Stream, copying bytes with Marshal.Copy between
 * managed arrays and the buffer at the current position. Length begins at the buffer's full size
 * and can move anywhere up to that size through SetLength or a write past it, but the buffer never
 * grows. On dispose the stream frees the buffer only when it owns it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Replay.Common.Containers.Contracts.Memory;

namespace Replay.Common.Containers.Implementation.Memory
{
    /// <summary>
    /// A stream over an unmanaged buffer of fixed size: reads and writes go straight to its memory.
    /// </summary>
    public class FastMemoryStream : Stream
    {
        private readonly ITypedBuffer<byte> _buffer;
        private readonly bool _ownsBuffer;
        private long _position;
        /// <summary>
        /// The bytes that count as content, never more than the buffer size; reads stop here, while
        /// writes may go past it up to the buffer size.
        /// </summary>
        private long _length;
        private bool _disposed;

        /// <param name="buffer">The memory.</param>
        /// <param name="ownsBuffer">Whether disposing the stream disposes the buffer.</param>
        public FastMemoryStream(ITypedBuffer<byte> buffer, bool ownsBuffer)
        {
            _buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
            _ownsBuffer = ownsBuffer;
            // A new stream treats the whole buffer as content, so reading from position 0 returns
            // all the bytes it holds now.
            _length = buffer.Size;
        }

        public override bool CanRead
        {
            get { return !_disposed; }
        }

        public override bool CanSeek
        {
            get { return !_disposed; }
        }

        public override bool CanWrite
        {
            get { return !_disposed; }
        }

        public override long Length
        {
            get { return _length; }
        }

        public override long Position
        {
            get
            {
                return _position;
            }

            set
            {
                // The position may lie past Length but not past the buffer; a read from there
                // returns 0.
                if (value < 0 || value > _buffer.Size)
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }

                _position = value;
            }
        }

        /// <summary>
        /// There is nothing to flush, because Write puts bytes straight into the buffer.
        /// </summary>
        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            CheckArguments(buffer, offset, count);
            // With Length 100 and position 90, asking for 20 bytes copies 10. At or past Length
            // the amount is 0 or negative, and nothing is read.
            var toRead = (int)Math.Min(count, _length - _position);
            if (toRead <= 0)
            {
                return 0;
            }

            Marshal.Copy(IntPtr.Add(_buffer.Ptr, (int)_position), buffer, offset, toRead);
            _position += toRead;
            return toRead;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            CheckArguments(buffer, offset, count);
            if (_position + count > _buffer.Size)
            {
                throw new NotSupportedException("The stream can not grow past its buffer");
            }

            Marshal.Copy(buffer, offset, IntPtr.Add(_buffer.Ptr, (int)_position), count);
            _position += count;
            // A write that ends past Length extends it.
            _length = Math.Max(_length, _position);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            switch (origin)
            {
                case SeekOrigin.Begin:
                    Position = offset;
                    break;
                case SeekOrigin.Current:
                    Position = _position + offset;
                    break;
                default:
                    // SeekOrigin.End, and any other origin, counts from Length, not from the
                    // buffer size.
                    Position = _length + offset;
                    break;
            }

            return _position;
        }

        public override void SetLength(long value)
        {
            if (value < 0 || value > _buffer.Size)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            _length = value;
            // Shrinking below the position pulls the position back to the new end.
            _position = Math.Min(_position, _length);
        }

        protected override void Dispose(bool disposing)
        {
            // Only the first disposing call frees an owned buffer; later calls and finalizer calls
            // leave it alone.
            if (disposing && !_disposed)
            {
                _disposed = true;
                if (_ownsBuffer)
                {
                    _buffer.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        private void CheckArguments(byte[] buffer, int offset, int count)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }

            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            if (offset < 0 || count < 0 || offset + count > buffer.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }
        }
    }
}
