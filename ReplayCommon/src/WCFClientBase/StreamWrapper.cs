using System;
using System.IO;

namespace WCFClientBase
{
    /// <summary>
    /// A stream that passes every call to the stream it wraps, and disposes with it the object that
    /// owns that stream (a response or a channel), when one is given. Derived streams change only
    /// what they need.
    /// </summary>
    public class StreamWrapper : Stream
    {
        private readonly IDisposable _owner;

        public StreamWrapper(Stream innerStream, IDisposable owner)
        {
            if (innerStream == null)
            {
                throw new ArgumentNullException(nameof(innerStream));
            }

            InnerStream = innerStream;
            _owner = owner;
        }

        protected Stream InnerStream { get; private set; }

        public override bool CanRead => InnerStream.CanRead;

        public override bool CanSeek => InnerStream.CanSeek;

        public override bool CanWrite => InnerStream.CanWrite;

        public override long Length => InnerStream.Length;

        public override long Position
        {
            get { return InnerStream.Position; }
            set { InnerStream.Position = value; }
        }

        public override void Flush()
        {
            InnerStream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return InnerStream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return InnerStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            InnerStream.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            InnerStream.Write(buffer, offset, count);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                InnerStream.Dispose();
                if (_owner != null)
                {
                    _owner.Dispose();
                }
            }

            base.Dispose(disposing);
        }
    }
}
