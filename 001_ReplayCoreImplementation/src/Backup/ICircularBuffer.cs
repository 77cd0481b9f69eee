using System;

namespace Replay.Core.Implementation.Backup
{
    /// <summary>
    /// A file of fixed length written round and round: when a write reaches the end it goes on
    /// at the start, over the oldest data.
    /// </summary>
    public interface ICircularBuffer : IDisposable
    {
        /// <summary>
        /// How many writes at the current position were made since the buffer was created.
        /// </summary>
        ulong Count { get; }

        /// <summary>
        /// The byte offset of the next write.
        /// </summary>
        long Position { get; }

        /// <summary>
        /// Changes the length of the buffer, in bytes. The position goes back to the start when it
        /// is beyond the new length.
        /// </summary>
        void Resize(long length);

        /// <summary>
        /// Writes count bytes at the current position and moves the position on, wrapping at the
        /// end.
        /// </summary>
        void Write(byte[] data, int count);

        /// <summary>
        /// Writes count bytes at offset; the current position does not change.
        /// </summary>
        void Write(byte[] data, int count, long offset);

        void Read(byte[] data, int count, long offset);
    }
}
