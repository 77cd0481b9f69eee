/*
 * Event data for a finished buffered write: the target file, the buffer and the byte range, set
 * once in the constructor and read-only afterwards through private setters.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// A buffered write reached the RPFS file.
    /// </summary>
    public class BufferedRpfsFileWriteCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Stores the arguments as given, without checks; a null file or buffer is kept as null.
        /// </summary>
        public BufferedRpfsFileWriteCompletedEventArgs(IRpfsFile rpfsFile, IBuffer buffer, ulong byteOffset, uint byteLength)
        {
            RpfsFile = rpfsFile;
            Buffer = buffer;
            ByteOffset = byteOffset;
            ByteLength = byteLength;
        }

        public IRpfsFile RpfsFile { get; private set; }

        public IBuffer Buffer { get; private set; }

        public ulong ByteOffset { get; private set; }

        public uint ByteLength { get; private set; }
    }
}
