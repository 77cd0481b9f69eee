// Stand-in for the native dedupe volume manager engine, which can't be had here.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.NativeWrapper.DedupeVolumeManager
{
    /// <summary>
    /// A recovery point file system (RPFS) file of a volume: a file in the rpfs/ folder of one of
    /// its file systems, named after its id.
    /// </summary>
    public sealed class RpfsFile : IDisposable
    {
        /// <summary>
        /// Keeps the callers that pick a new file's id and create its file apart, so that no two take the same id.
        /// </summary>
        private static readonly object CreateLock = new object();

        /// <summary>
        /// Serializes every use of this instance's stream, since reads and writes each set the
        /// shared Position before working.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Null once Delete or Dispose has run; from then on the Stream property throws NotFound.
        /// </summary>
        private FileStream _stream;

        private RpfsFile(ulong id, string path, FileStream stream)
        {
            Id = id;
            Path = path;
            _stream = stream;
        }

        public ulong Id { get; private set; }

        private string Path { get; set; }

        public static RpfsFile Create(DedupeVolume volume, ulong size)
        {
            // A static lock, so picking the id and creating the file happen as one step for every
            // caller in the process.
            lock (CreateLock)
            {
                var fileSystem = volume.FirstFileSystem;
                // The new id is one more than the highest id on any of the volume's file systems,
                // or 1 when there is none: ids 3 and 7 give 8. New files always go to the first
                // file system.
                var id = volume.FileSystems.SelectMany(x => x.GetRpfsFileIds()).DefaultIfEmpty(0UL).Max() + 1;
                var path = fileSystem.GetRpfsFilePath(id);
                // CreateNew fails if the file is already there, which OpenStream turns into
                // AlreadyExists.
                var stream = OpenStream(path, FileMode.CreateNew);
                stream.SetLength((long)size);
                return new RpfsFile(id, path, stream);
            }
        }

        public static RpfsFile Open(DedupeVolume volume, ulong fileId)
        {
            // The file may lie on any file system of the volume; if none holds it, Open fails with
            // NotFound.
            var fileSystem = volume.FindRpfsFileSystem(fileId);
            if (fileSystem == null)
            {
                throw new DedupeVolumeManagerException(ResultCodes.NotFound, string.Format(CultureInfo.InvariantCulture, "RPFS file {0} not found on volume {1}", fileId, volume.Descriptor.VolumeId));
            }

            var path = fileSystem.GetRpfsFilePath(fileId);
            return new RpfsFile(fileId, path, OpenStream(path, FileMode.Open));
        }

        public ulong GetSize()
        {
            lock (_lock)
            {
                return (ulong)Stream.Length;
            }
        }

        public void SetSize(ulong size)
        {
            lock (_lock)
            {
                Stream.SetLength((long)size);
            }
        }

        /// <summary>
        /// Reads up to byteLength bytes at byteOffset into the buffer; returns how many were read.
        /// </summary>
        public uint Read(IntPtr buffer, ulong byteOffset, uint byteLength)
        {
            lock (_lock)
            {
                var stream = Stream;
                // An offset at or past the end returns 0 and leaves the buffer untouched.
                if (byteOffset >= (ulong)stream.Length)
                {
                    return 0;
                }

                // Clamps the read to what is left: length 100, offset 90 and byteLength 20 give a
                // 10-byte read.
                var bytes = new byte[Math.Min(byteLength, (ulong)stream.Length - byteOffset)];
                stream.Position = (long)byteOffset;
                var read = 0;
                // FileStream.Read may return fewer bytes than asked for, so it loops until the
                // array is full or a read returns 0.
                while (read < bytes.Length)
                {
                    var count = stream.Read(bytes, read, bytes.Length - read);
                    if (count == 0)
                    {
                        break;
                    }

                    read += count;
                }

                // Only the bytes actually read are copied, so the caller's buffer beyond them is
                // left as it was.
                Marshal.Copy(bytes, 0, buffer, read);
                return (uint)read;
            }
        }

        public void Write(IntPtr buffer, ulong byteOffset, uint byteLength)
        {
            lock (_lock)
            {
                // The buffer must hold byteLength bytes; writing past the end makes the file
                // longer.
                var bytes = new byte[byteLength];
                Marshal.Copy(buffer, bytes, 0, (int)byteLength);
                var stream = Stream;
                stream.Position = (long)byteOffset;
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        public void Flush()
        {
            lock (_lock)
            {
                // Flush(true) also asks the operating system to write its buffers to disk.
                Stream.Flush(true);
            }
        }

        public void Delete()
        {
            lock (_lock)
            {
                // The stream is closed first so the file is no longer held open when it is
                // deleted.
                CloseStream();
                File.Delete(Path);
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                CloseStream();
            }
        }

        private FileStream Stream
        {
            get
            {
                if (_stream == null)
                {
                    throw new DedupeVolumeManagerException(ResultCodes.NotFound, string.Format(CultureInfo.InvariantCulture, "RPFS file {0} is closed", Id));
                }

                return _stream;
            }
        }

        private static FileStream OpenStream(string path, FileMode mode)
        {
            try
            {
                // Others may open the file to read while it is open here, but not to write.
                return new FileStream(path, mode, FileAccess.ReadWrite, FileShare.Read);
            }
            catch (IOException ex)
            {
                // In CreateNew mode every IOException is reported as AlreadyExists and in other
                // modes as IoError; exceptions that are not IOExceptions pass through unchanged.
                throw new DedupeVolumeManagerException(mode == FileMode.CreateNew ? ResultCodes.AlreadyExists : ResultCodes.IoError, ex.Message);
            }
        }

        private void CloseStream()
        {
            if (_stream != null)
            {
                _stream.Dispose();
                _stream = null;
            }
        }
    }
}
