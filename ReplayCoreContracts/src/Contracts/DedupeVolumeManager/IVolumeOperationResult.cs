using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// The outcome of one asynchronous record operation on a dedupe volume; disposing it frees the
    /// buffers it owns.
    /// </summary>
    public interface IVolumeOperationResult : IDisposable
    {
        IBuffer<ulong> RecordIds { get; }

        uint RecordCount { get; }

        object State { get; }

        string Describe();
    }
}
