using System;

namespace Replay.Common.Containers.Implementation.Buffers
{
    /// <summary>
    /// Write-back cache of aligned blocks in front of a file: writes stay in memory until
    /// <see cref="Flush"/> (or until the cache is full); reads see the cached data first.
    /// </summary>
    public interface ISparseWriteBuffer : IDisposable
    {
        /// <summary>Writes length bytes from data at the byte offset; offset and length are multiples of the alignment.</summary>
        void Write(ulong offset, uint length, IntPtr data);

        /// <summary>Reads length bytes at the byte offset into data, from the cache where written, else from the file.</summary>
        void Read(ulong offset, uint length, IntPtr data);

        /// <summary>Writes every cached block to the file and flushes it.</summary>
        void Flush();
    }
}
