using System;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// A file opened for writes at any offset.
    /// </summary>
    public interface INativeIOWriter : IDisposable
    {
        void SetFileSize(ulong size);

        /// <summary>
        /// Writes <paramref name="length"/> bytes of the buffer, from <paramref name="bufferOffset"/>, at
        /// <paramref name="fileOffset"/> of the file; the task ends when they are written.
        /// </summary>
        Task StartWrite(IBuffer<byte> buffer, uint bufferOffset, ulong fileOffset, ulong length, object state);
    }
}
