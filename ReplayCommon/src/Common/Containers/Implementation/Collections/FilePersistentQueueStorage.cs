/*
 * Reads and writes fixed-size structs at byte positions of one file, using their marshaled layout
 * as raw bytes. The header sits at position 0 and items at positions the caller picks; this class
 * doesn't check them for overlap. One lock keeps each seek and transfer together against other
 * calls, and Dispose closes the file so that later calls throw ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.IO;
using System.Runtime.InteropServices;
using Replay.Common.Containers.Contracts;
using Replay.Common.Containers.Contracts.Collections;

namespace Replay.Common.Containers.Implementation.Collections
{
    /// <summary>
    /// Keeps a persistent queue in a file; headers and items are written in their native layout.
    /// </summary>
    public sealed class FilePersistentQueueStorage : IPersistentQueueStorage
    {
        private readonly object _lock = new object();
        private FileStream _stream;

        public FilePersistentQueueStorage(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException("path");
            }

            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Opens an existing file or creates an empty one; other handles may read it but not
            // write to it.
            _stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
        }

        public long Size
        {
            get
            {
                lock (_lock)
                {
                    return Stream.Length;
                }
            }
        }

        private FileStream Stream
        {
            get
            {
                if (_stream == null)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }

                return _stream;
            }
        }

        public THeader ReadHeader<THeader>() where THeader : struct
        {
            return Read<THeader>(0);
        }

        public void WriteHeader<THeader>(THeader header) where THeader : struct
        {
            Write(header, 0);
        }

        /// <summary>
        /// position is a byte offset, not an item index.
        /// </summary>
        public TItem ReadItem<TItem>(int position) where TItem : struct
        {
            return Read<TItem>(position);
        }

        public void WriteItem<TItem>(TItem item, int position) where TItem : struct
        {
            Write(item, position);
        }

        public void Flush()
        {
            lock (_lock)
            {
                // Passing true asks the OS to push the data to disk, not only out of the stream's
                // buffer.
                Stream.Flush(true);
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_stream != null)
                {
                    _stream.Dispose();
                    _stream = null;
                }
            }
        }

        private T Read<T>(long position) where T : struct
        {
            // Marshal.SizeOf gives the unmanaged size, which can differ from the managed one. Data
            // must be read back with the same struct type it was written with.
            var bytes = new byte[Marshal.SizeOf(typeof(T))];
            lock (_lock)
            {
                Stream.Position = position;
                var read = 0;
                // Read may return fewer bytes than requested, so it loops; a file that ends before
                // the struct is complete throws EndOfStreamException.
                while (read < bytes.Length)
                {
                    var count = Stream.Read(bytes, read, bytes.Length - read);
                    if (count == 0)
                    {
                        throw new EndOfStreamException();
                    }

                    read += count;
                }
            }

            // Pinned so the array can't move while its address is in use, and freed in finally
            // even if the conversion throws.
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }

        private void Write<T>(T value, long position) where T : struct
        {
            var bytes = new byte[Marshal.SizeOf(typeof(T))];
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                handle.Free();
            }

            // Converting outside the lock keeps the lock short, while the seek and the write stay
            // together so concurrent calls can't interleave. Writing past the end extends the
            // file.
            lock (_lock)
            {
                Stream.Position = position;
                Stream.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
