/*
 * Wraps one native RPFS file handle and turns native engine errors into contract exceptions that
 * carry the file id and, for data operations, the volume id. Read, Write and SetSize hold the
 * volume's operation lock around the native call, while GetSize, Flush and Delete do not. Close
 * atomically swaps the handle to null, after which every member that goes through NativeFile
 * throws ObjectDisposedException. Clone, ReadDataContract and WriteDataContract are built on
 * GetSize, Read, Write and SetSize, so they take the operation lock once per chunk rather than for
 * the whole operation.
 */
namespace Replay.Core.Implementation.DedupeVolumeManager
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Threading;
    using Common.Containers.Contracts.Buffers;
    using Common.Containers.Implementation.Buffers;
    using Contracts.DedupeVolumeManager;
    using DedupeVolumeManagerException = Replay.Core.Contracts.DedupeVolumeManager.DedupeVolumeManagerException;
    using NativeDedupeVolumeManagerException = Replay.Core.NativeWrapper.DedupeVolumeManager.DedupeVolumeManagerException;

    /// <summary>
    /// An open RPFS file, shared by the callers that opened it; the file system closes the native
    /// file when the last of them disposes it. Reads and writes take an operation slot of the
    /// volume, so an unmount waits for them.
    /// </summary>
    internal sealed class RpfsFile : IRpfsFileInternal
    {
        /// <summary>
        /// Clone copies in chunks of 1,048,576 bytes, so a 2.5 MB file takes three reads: 1 MB, 1
        /// MB, then 0.5 MB.
        /// </summary>
        private const uint CloneChunkSize = 1024 * 1024;

        private readonly IDedupeVolumeInternal _volume;
        private readonly IRecoveryPointFileSystemInternal _fileSystem;
        /// <summary>
        /// Only Close sets this to null, through Interlocked.Exchange; other members read it once
        /// into a local via NativeFile, so a concurrent Close cannot turn it null between the check
        /// and the native call.
        /// </summary>
        private NativeWrapper.DedupeVolumeManager.RpfsFile _nativeFile;
        /// <summary>
        /// Changed only through Interlocked calls; Delete refuses to run while this is above 1.
        /// </summary>
        private int _referenceCount;

        public RpfsFile(IDedupeVolumeInternal volume, IRecoveryPointFileSystemInternal fileSystem, NativeWrapper.DedupeVolumeManager.RpfsFile nativeFile)
        {
            if (nativeFile == null)
            {
                throw new ArgumentNullException("nativeFile");
            }

            _volume = volume;
            _fileSystem = fileSystem;
            _nativeFile = nativeFile;
            // Id is copied out so it can still be reported in error messages and in
            // ObjectDisposedException after Close has nulled the native file.
            Id = nativeFile.Id;
        }

        public ulong Id { get; private set; }

        public IDedupeVolume Volume
        {
            get { return _volume; }
        }

        public int ReferenceCount
        {
            get { return _referenceCount; }
        }

        public void AddReference()
        {
            Interlocked.Increment(ref _referenceCount);
        }

        /// <summary>
        /// Returns the count after the decrement, so the caller can tell when the last reference is
        /// gone.
        /// </summary>
        public int RemoveReference()
        {
            return Interlocked.Decrement(ref _referenceCount);
        }

        public ulong GetSize()
        {
            var file = NativeFile;
            try
            {
                return file.GetSize();
            }
            catch (NativeDedupeVolumeManagerException ex)
            {
                throw new DedupeVolumeManagerException(ex.Result, DedupeVolumeManagerLocalization.ErrorGettingSizeOfRpfsFileIdException, Id, (ulong)ex.Result);
            }
        }

        public void SetSize(ulong size)
        {
            // The handle is fetched before the lock is taken, so a closed file throws
            // ObjectDisposedException without ever holding an operation slot.
            var file = NativeFile;
            _volume.AcquireOperationLock();
            try
            {
                file.SetSize(size);
            }
            catch (NativeDedupeVolumeManagerException ex)
            {
                // This reuses the write-error message, with a length of 0 and the requested size
                // placed in the offset argument.
                throw new DedupeVolumeManagerException(
                    ex.Result, DedupeVolumeManagerLocalization.ErrorWritingBytesAtOffsetFromFileOnVolumeException, 0, size, Id, _volume.Descriptor.VolumeId);
            }
            finally
            {
                _volume.ReleaseOperationLock();
            }
        }

        public uint Read(IBuffer dataBuffer, ulong byteOffset, uint byteLength)
        {
            if (dataBuffer == null)
            {
                throw new ArgumentNullException("dataBuffer");
            }

            // Only the length is checked against the buffer; the offset and the file's end are
            // left to the native call.
            if (byteLength > dataBuffer.Size)
            {
                throw new ArgumentOutOfRangeException("byteLength", byteLength, DedupeVolumeManagerLocalization.TheSpecifiedDataBufferIsTooSmallException);
            }

            var file = NativeFile;
            _volume.AcquireOperationLock();
            try
            {
                // Returns the bytes actually read, which can be fewer than byteLength; Clone and
                // ReadDataContract both act on this count.
                return file.Read(dataBuffer.Ptr, byteOffset, byteLength);
            }
            catch (NativeDedupeVolumeManagerException ex)
            {
                throw new DedupeVolumeManagerException(
                    ex.Result, DedupeVolumeManagerLocalization.ErrorReadingBytesAtOffsetFromFileOnVolumeException, byteLength, byteOffset, Id, _volume.Descriptor.VolumeId);
            }
            finally
            {
                _volume.ReleaseOperationLock();
            }
        }

        public uint Read(byte[] data, ulong byteOffset, uint byteLength)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (byteLength > data.Length)
            {
                throw new ArgumentOutOfRangeException("byteLength", byteLength, DedupeVolumeManagerLocalization.TheSpecifiedDataBufferIsTooSmallException);
            }

            // Pinning stops the garbage collector from moving the array while native code writes
            // through its address.
            var handle = System.Runtime.InteropServices.GCHandle.Alloc(data, System.Runtime.InteropServices.GCHandleType.Pinned);
            var file = NativeFile;
            _volume.AcquireOperationLock();
            try
            {
                return file.Read(handle.AddrOfPinnedObject(), byteOffset, byteLength);
            }
            catch (NativeDedupeVolumeManagerException ex)
            {
                throw new DedupeVolumeManagerException(
                    ex.Result, DedupeVolumeManagerLocalization.ErrorReadingBytesAtOffsetFromFileOnVolumeException, byteLength, byteOffset, Id, _volume.Descriptor.VolumeId);
            }
            finally
            {
                _volume.ReleaseOperationLock();
                handle.Free();
            }
        }

        public void Write(IBuffer dataBuffer, ulong byteOffset, uint byteLength)
        {
            if (dataBuffer == null)
            {
                throw new ArgumentNullException("dataBuffer");
            }

            if (byteLength > dataBuffer.Size)
            {
                throw new ArgumentOutOfRangeException("byteLength", byteLength, DedupeVolumeManagerLocalization.TheSpecifiedDataBufferIsTooSmallException);
            }

            var file = NativeFile;
            _volume.AcquireOperationLock();
            try
            {
                // The native write returns no count, so callers treat the whole length as written.
                file.Write(dataBuffer.Ptr, byteOffset, byteLength);
            }
            catch (NativeDedupeVolumeManagerException ex)
            {
                throw new DedupeVolumeManagerException(
                    ex.Result, DedupeVolumeManagerLocalization.ErrorWritingBytesAtOffsetFromFileOnVolumeException, byteLength, byteOffset, Id, _volume.Descriptor.VolumeId);
            }
            finally
            {
                _volume.ReleaseOperationLock();
            }
        }

        public void Flush()
        {
            NativeFile.Flush();
        }

        /// <summary>
        /// Copies the file, a megabyte at a time, into a new file of the given capacity.
        /// </summary>
        public IRpfsFile Clone(Action<ulong> progressCallback, ulong capacity)
        {
            // The size is read once at the start, so anything appended during the copy is not
            // copied.
            var size = GetSize();
            // The clone is at least as large as the source; for example, a capacity of 0 for a 5
            // MB file creates a 5 MB clone.
            var clone = _fileSystem.Create(Math.Max(capacity, size));
            try
            {
                using (var buffer = new AdHocBuffer<byte>(new byte[CloneChunkSize]))
                using (var pinned = buffer.Pin())
                {
                    ulong done = 0;
                    while (done < size)
                    {
                        // The minimum never exceeds CloneChunkSize, so it fits in a uint; with
                        // size 2.5 MB and done at 2 MB it gives 524,288.
                        var length = (uint)Math.Min(CloneChunkSize, size - done);
                        var read = Read(pinned, done, length);
                        // Writes exactly the bytes just read, at the same offset, so the clone
                        // keeps the source's layout.
                        clone.Write(pinned, done, read);
                        done += read;
                        if (progressCallback != null)
                        {
                            // The callback receives the running total of bytes copied, not the
                            // size of this chunk.
                            progressCallback(done);
                        }

                        // A zero-byte read ends the loop; without this, a file returning less than
                        // GetSize reported would spin forever.
                        if (read == 0)
                        {
                            break;
                        }
                    }
                }

                return clone;
            }
            catch
            {
                // On any failure, the partly written clone's reference is released before the
                // exception is rethrown with its stack intact.
                clone.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The file holds exactly the serialized contract, so its size is the contract's length.
        /// </summary>
        public T ReadDataContract<T>(bool useFixedTypeModel)
        {
            var size = GetSize();
            // An empty file holds no contract, and a size above int.MaxValue cannot become an
            // array length.
            if (size == 0 || size > int.MaxValue)
            {
                throw new InvalidDataException(DedupeVolumeManagerLocalization.UnableToReadDataContractDueToIncorrectRpfsFileSize);
            }

            var bytes = new byte[(int)size];
            using (var buffer = new AdHocBuffer<byte>(bytes))
            using (var pinned = buffer.Pin())
            {
                var read = Read(pinned, 0, (uint)size);
                // A short read means the file does not hold the whole serialized contract, so it
                // is reported as invalid data.
                if (read != size)
                {
                    throw new InvalidDataException(DedupeVolumeManagerLocalization.UnableToReadDataСontractDueToInsufficientStreamLength);
                }
            }

            // WriteDataContract always serializes with TypeModel, so the fixed model is for data
            // that was written by other means.
            var model = useFixedTypeModel ? ProtoBufTypeModel.FixedTypeModel : ProtoBufTypeModel.TypeModel;
            using (var stream = new MemoryStream(bytes))
            {
                return (T)model.Deserialize(stream, null, typeof(T));
            }
        }

        public void WriteDataContract<T>(T dataContract)
        {
            byte[] bytes;
            using (var stream = new MemoryStream())
            {
                // Serializing into memory first gives the exact length before the file is touched.
                ProtoBufTypeModel.TypeModel.Serialize(stream, dataContract);
                bytes = stream.ToArray();
            }

            // Resizing before the write cuts off any tail left by a longer earlier contract, so
            // ReadDataContract later reads exactly these bytes.
            SetSize((ulong)bytes.Length);
            using (var buffer = new AdHocBuffer<byte>(bytes))
            using (var pinned = buffer.Pin())
            {
                Write(pinned, 0, (uint)bytes.Length);
            }
        }

        /// <summary>
        /// Lets go of this caller's reference; the file system closes the file after the last one.
        /// </summary>
        public void Dispose()
        {
            // Once Close has run, Dispose does nothing and does not call ReleaseFile again.
            if (_nativeFile != null)
            {
                _fileSystem.ReleaseFile(this);
            }
        }

        public void Close()
        {
            // Only the first of several concurrent callers gets the non-null handle; the rest
            // return at once.
            var file = Interlocked.Exchange(ref _nativeFile, null);
            if (file == null)
            {
                return;
            }

            try
            {
                file.Dispose();
            }
            catch (NativeDedupeVolumeManagerException ex)
            {
                throw new DedupeVolumeManagerException(ex.Result, DedupeVolumeManagerLocalization.ErrorClosingRpfsFileIdException, Id, (ulong)ex.Result);
            }
        }

        public void Delete()
        {
            // The count is read without a lock; deletion goes ahead when this caller holds at most
            // one reference.
            if (_referenceCount > 1)
            {
                throw new InvalidOperationException(DedupeVolumeManagerLocalization.CannotDeleteRpfsFileInUseByOtherCallersException);
            }

            var file = NativeFile;
            try
            {
                file.Delete();
            }
            catch (NativeDedupeVolumeManagerException ex)
            {
                throw new DedupeVolumeManagerException(ex.Result, DedupeVolumeManagerLocalization.ErrorDeletingRpfsFileIdException, Id, (ulong)ex.Result);
            }
        }

        private NativeWrapper.DedupeVolumeManager.RpfsFile NativeFile
        {
            get
            {
                var file = _nativeFile;
                if (file == null)
                {
                    throw new ObjectDisposedException(
                        string.Format(CultureInfo.InvariantCulture, "RPFS file {0}", Id),
                        DedupeVolumeManagerLocalization.UnderlyingRpfsFileObjectAlreadyDisposedException);
                }

                return file;
            }
        }
    }
}
