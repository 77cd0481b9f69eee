/*
 * Adds the exception that ended a write to the completed-write data, so both events expose the
 * same file, buffer and range fields.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// A buffered write to the RPFS file failed.
    /// </summary>
    public class BufferedRpfsFileWriteFailedEventArgs : BufferedRpfsFileWriteCompletedEventArgs
    {
        public BufferedRpfsFileWriteFailedEventArgs(IRpfsFile rpfsFile, IBuffer buffer, ulong byteOffset, uint byteLength, Exception exception)
            : base(rpfsFile, buffer, byteOffset, byteLength)
        {
            // Stored as given; a null exception stays null.
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }
}
