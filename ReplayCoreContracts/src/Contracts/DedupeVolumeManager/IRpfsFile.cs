using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// A file of the recovery point file system (RPFS) stored inside a dedupe volume.
    /// </summary>
    public interface IRpfsFile : IDisposable
    {
        ulong Id { get; }

        IDedupeVolume Volume { get; }

        ulong GetSize();

        void SetSize(ulong size);

        /// <summary>
        /// Reads up to byteLength bytes at byteOffset into the buffer and returns how many were read.
        /// </summary>
        uint Read(IBuffer dataBuffer, ulong byteOffset, uint byteLength);

        /// <summary>
        /// Reads up to byteLength bytes at byteOffset into the array and returns how many were read.
        /// </summary>
        uint Read(byte[] data, ulong byteOffset, uint byteLength);

        void Write(IBuffer dataBuffer, ulong byteOffset, uint byteLength);

        void Flush();

        /// <summary>
        /// Deletes the file from its volume; refused while other callers hold it open.
        /// </summary>
        void Delete();

        /// <summary>
        /// Copies the file into a new file of the given capacity, reporting the bytes copied so far.
        /// </summary>
        IRpfsFile Clone(Action<ulong> progressCallback, ulong capacity);

        /// <summary>
        /// Reads the data contract stored in the file; useFixedTypeModel reads it with the fixed
        /// serialization model instead of the current one.
        /// </summary>
        T ReadDataContract<T>(bool useFixedTypeModel);

        void WriteDataContract<T>(T dataContract);
    }
}
