// Stand-in for the (Phantom) O3E storage server client library's data file: the bytes of each file are kept in
// this process's memory, keyed by the file's full path, instead of on a storage server. A stashed writer keeps the
// content the file had when it was opened, so its changes can be reverted.
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.O3E.Phantom.Contracts;

namespace Replay.Common.O3E.Phantom.Implementation
{
    /// <summary>
    /// Every reader, writer and stashed accessor handed out here is the same Accessor, which holds
    /// no bytes of its own: each call fetches the path's current array from the shared dictionary,
    /// so accessors of one path see each other's writes at once. Reads return only what lies past
    /// the offset; for 10 stored bytes, reading 5 at offset 8 gives 2, and reading at offset 10
    /// gives 0. Writes past the end enlarge the array under a lock on the dictionary and store it
    /// back. Each accessor clones the content when created, and reverting puts back a clone of that
    /// copy.
    /// </summary>
    public class O3EDataFile : IO3EDataFile
    {
        private static readonly ConcurrentDictionary<string, byte[]> _contents = new ConcurrentDictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        private readonly IO3EFileDescription _fileDescription;
        private string _fullPath;

        public O3EDataFile(IO3EFileDescription fileDescription, O3ELowLevelConfiguration lowLevelConfiguration)
            : this(fileDescription, default(O3EContentType), lowLevelConfiguration)
        {
        }

        public O3EDataFile(IO3EFileDescription fileDescription, O3EContentType contentType, O3ELowLevelConfiguration lowLevelConfiguration)
        {
            if (fileDescription == null)
            {
                throw new ArgumentNullException(nameof(fileDescription));
            }
            _fileDescription = fileDescription;
            _fullPath = fileDescription.FullPath;
            ContentType = contentType;
        }

        public string FullPath
        {
            get { return _fullPath; }
        }

        public O3EContentType ContentType { get; private set; }

        public ulong DataSize
        {
            get { return (ulong)Content.Length; }
        }

        private byte[] Content
        {
            get { return _contents.GetOrAdd(_fullPath, p => new byte[0]); }
            set { _contents[_fullPath] = value; }
        }

        public void Rename(string newFullPath)
        {
            byte[] content;
            _contents.TryRemove(_fullPath, out content);
            _contents[newFullPath] = content ?? new byte[0];
            _fullPath = newFullPath;
        }

        public void Delete()
        {
            byte[] content;
            _contents.TryRemove(_fullPath, out content);
            _fileDescription.Delete();
        }

        public IO3EDataFileReader StartReading()
        {
            return new Accessor(this);
        }

        public IO3EDataFileWriter StartWriting()
        {
            return new Accessor(this);
        }

        public IO3EDataFileStashedReader StartReadingStashed(ReadPriority priority)
        {
            return new Accessor(this);
        }

        public IO3EDataFileStashedReaderWriter StartWritingStashed()
        {
            return new Accessor(this);
        }

        private sealed class Accessor : IO3EDataFileStashedReaderWriter
        {
            private readonly O3EDataFile _file;
            private readonly byte[] _stash;

            public Accessor(O3EDataFile file)
            {
                _file = file;
                _stash = (byte[])file.Content.Clone();
            }

            public ulong Size
            {
                get { return _file.DataSize; }
            }

            public ulong Read(IBuffer buffer, ulong offset, ulong length)
            {
                byte[] content = _file.Content;
                ulong count = ReadableCount(content, offset, Math.Min(length, buffer.Size));
                if (count > 0)
                {
                    Marshal.Copy(content, (int)offset, buffer.Ptr, (int)count);
                }
                return count;
            }

            public ulong Read(IBuffer<byte> buffer, ulong offset, ulong length)
            {
                byte[] content = _file.Content;
                ulong count = ReadableCount(content, offset, Math.Min(length, (ulong)buffer.Length));
                if (count > 0)
                {
                    Array.Copy(content, (long)offset, buffer.Block, (long)buffer.StartingOffset, (long)count);
                }
                return count;
            }

            public ulong Read(byte[] buffer, ulong offset, ulong length)
            {
                byte[] content = _file.Content;
                ulong count = ReadableCount(content, offset, Math.Min(length, (ulong)buffer.Length));
                if (count > 0)
                {
                    Array.Copy(content, (long)offset, buffer, 0, (long)count);
                }
                return count;
            }

            public void Write(IBuffer buffer, ulong offset, ulong length)
            {
                byte[] content = Grow(offset + length);
                Marshal.Copy(buffer.Ptr, content, (int)offset, (int)length);
            }

            public void Write(ulong offset, ulong length, byte[] buffer)
            {
                byte[] content = Grow(offset + length);
                Array.Copy(buffer, 0, content, (long)offset, (long)length);
            }

            public void MergeTo(IO3EDataFileWriter writer, CancellationToken cancellationToken)
            {
                cancellationToken.ThrowIfCancellationRequested();
                byte[] content = _file.Content;
                writer.Write(0, (ulong)content.Length, content);
            }

            public void MergeTo(IO3EDataFileWriter writer, ulong sourceOffset, ulong targetOffset, ulong length, CancellationToken cancellationToken)
            {
                cancellationToken.ThrowIfCancellationRequested();
                byte[] content = _file.Content;
                ulong count = ReadableCount(content, sourceOffset, length);
                var part = new byte[count];
                Array.Copy(content, (long)sourceOffset, part, 0, (long)count);
                writer.Write(targetOffset, count, part);
            }

            public void RevertChangesToStashedCondition()
            {
                _file.Content = (byte[])_stash.Clone();
            }

            public void Flush()
            {
            }

            public void Dispose()
            {
            }

            private static ulong ReadableCount(byte[] content, ulong offset, ulong length)
            {
                if (offset >= (ulong)content.Length)
                {
                    return 0;
                }
                return Math.Min(length, (ulong)content.Length - offset);
            }

            private byte[] Grow(ulong size)
            {
                lock (_contents)
                {
                    byte[] content = _file.Content;
                    if ((ulong)content.Length < size)
                    {
                        Array.Resize(ref content, (int)size);
                        _file.Content = content;
                    }
                    return content;
                }
            }
        }
    }
}
