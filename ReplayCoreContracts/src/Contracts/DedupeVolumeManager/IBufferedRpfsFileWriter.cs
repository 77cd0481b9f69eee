/*
 * Contract for a writer that gathers writes to an RPFS file in a buffer and reports each write's
 * outcome through the completed or failed event.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// Buffers writes to an RPFS file and writes them out in larger pieces.
    /// </summary>
    public interface IBufferedRpfsFileWriter : IDisposable
    {
        event EventHandler<BufferedRpfsFileWriteCompletedEventArgs> WriteCompleted;

        /// <summary>
        /// The failed-write data derives from the completed-write data, so handlers of both events
        /// see the same file, buffer and range.
        /// </summary>
        event EventHandler<BufferedRpfsFileWriteFailedEventArgs> WriteFailed;

        IBuffer WriteBuffer { get; }

        ulong WindowByteOffset { get; }

        uint WindowLength { get; }

        bool HasUncommittedWrites { get; }

        void Zero(ulong byteOffset, ulong byteLength);

        void Write(IBuffer dataBuffer, ulong byteOffset, uint byteLength);

        /// <summary>
        /// Takes the same arguments as Write but sits beside the buffered path.
        /// </summary>
        void WriteUnbuffered(IBuffer dataBuffer, ulong byteOffset, uint byteLength);

        void Flush();
    }
}
