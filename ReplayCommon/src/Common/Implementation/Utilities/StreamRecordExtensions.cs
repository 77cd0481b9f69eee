using System;
using System.IO;

namespace Replay.Common.Implementation.Utilities
{
    /// <summary>
    /// Streams of records that begin with their record count: four bytes, least significant first.
    /// </summary>
    public static class StreamRecordExtensions
    {
        /// <summary>
        /// Reads the record count at the stream's position; a stream that ends before the four
        /// bytes throws <see cref="EndOfStreamException"/>.
        /// </summary>
        public static uint ReadRecordCount(this Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            var bytes = new byte[sizeof(uint)];
            var read = 0;
            while (read < bytes.Length)
            {
                var count = stream.Read(bytes, read, bytes.Length - read);
                if (count == 0)
                {
                    throw new EndOfStreamException();
                }

                read += count;
            }

            return BitConverter.ToUInt32(bytes, 0);
        }
    }
}
