/*
 * Keeps fixed-size records in a file that is written round and round. Write(data, count) puts each
 * record at the current position and moves the position on, going back to offset 0 whenever the
 * record would not fit before the logical length. The offset overloads of Write and Read reach any
 * record in range without moving the position. Every public member takes the same lock, so another
 * thread never gets between a seek and the read or write that follows it on the shared file
 * stream.
 */
using System;
using System.IO;

namespace Replay.Core.Implementation.Backup
{
    /// <summary>
    /// A circular buffer in a file. Writes that would pass the end of the buffer start over at its
    /// beginning, so a record never wraps around: the caller writes records of one size into a
    /// buffer whose length is a multiple of it.
    /// </summary>
    public sealed class CircularBuffer : ICircularBuffer
    {
        private readonly object _lock = new object();
        private FileStream _file;
        private long _length;
        private long _position;
        /// <summary>
        /// Counts only the writes made through Write(data, count); writes at an offset leave it
        /// unchanged.
        /// </summary>
        private ulong _count;

        public CircularBuffer(string path, long length)
        {
            if (length <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            // An existing file is reused as it is, and FileShare.Read lets other handles read it
            // while this one writes.
            _file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            _length = length;
            // The file is grown to the length but never shortened, so a longer existing file keeps
            // its extra bytes beyond the logical length.
            if (_file.Length < length)
            {
                _file.SetLength(length);
            }
        }

        public ulong Count
        {
            get
            {
                lock (_lock)
                {
                    return _count;
                }
            }
        }

        public long Position
        {
            get
            {
                lock (_lock)
                {
                    return _position;
                }
            }
        }

        public void Resize(long length)
        {
            if (length <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            lock (_lock)
            {
                _length = length;
                if (_file.Length < length)
                {
                    _file.SetLength(length);
                }

                // Shrinking below the position sends the next write back to 0. For example,
                // position 80 with a new length of 60 becomes 0, while position 40 stays as it is.
                if (_position >= _length)
                {
                    _position = 0;
                }
            }
        }

        public void Write(byte[] data, int count)
        {
            lock (_lock)
            {
                // A record that would cross the end goes to offset 0 instead of being split. With
                // length 100 and 30-byte records, writes land at 0, 30 and 60, and the fourth goes
                // to 0 because 90 + 30 > 100.
                if (_position + count > _length)
                {
                    _position = 0;
                }

                WriteAt(data, count, _position);
                _position += count;
                // Ending exactly on the length wraps at once: with length 90, three 30-byte writes
                // leave the position at 0, so Position never equals the length.
                if (_position >= _length)
                {
                    _position = 0;
                }

                _count++;
            }
        }

        public void Write(byte[] data, int count, long offset)
        {
            lock (_lock)
            {
                CheckRange(count, offset);
                WriteAt(data, count, offset);
            }
        }

        public void Read(byte[] data, int count, long offset)
        {
            lock (_lock)
            {
                CheckRange(count, offset);
                _file.Seek(offset, SeekOrigin.Begin);
                int read = 0;
                while (read < count)
                {
                    // FileStream.Read may return fewer bytes than asked for, so the loop keeps
                    // reading until count bytes are in. A return of 0 means the file ended first.
                    int n = _file.Read(data, read, count - read);
                    if (n == 0)
                    {
                        throw new EndOfStreamException();
                    }

                    read += n;
                }
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_file != null)
                {
                    _file.Dispose();
                    // Set to null so that a second Dispose does nothing.
                    _file = null;
                }
            }
        }

        private void WriteAt(byte[] data, int count, long offset)
        {
            _file.Seek(offset, SeekOrigin.Begin);
            _file.Write(data, 0, count);
        }

        private void CheckRange(int count, long offset)
        {
            // The range is checked against the logical length, not the file length, so bytes past
            // a shrunk length cannot be reached.
            if (offset < 0 || offset + count > _length)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }
        }
    }
}
