/*
 * Result of a delete; it adds nothing to the common ids, count and state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    public interface IDeleteRecordsResult : IVolumeOperationResult
    {
    }
}
