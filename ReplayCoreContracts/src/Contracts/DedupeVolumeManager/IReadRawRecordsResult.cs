using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    public interface IReadRawRecordsResult : IVolumeOperationResult
    {
        /// <summary>
        /// Bytes of raw (stored) data read into the data buffer.
        /// </summary>
        uint RawDataSize { get; }
    }
}
