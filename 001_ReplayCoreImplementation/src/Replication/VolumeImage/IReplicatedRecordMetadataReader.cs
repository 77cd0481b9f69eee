/*
 * Declares a disposable reader that fills buffers of block offsets, record ids and key bytes and
 * returns a uint.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Core.Contracts.Replication;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    public interface IReplicatedRecordMetadataReader : IDisposable
    {
        uint Read(IBuffer<ulong> blockOffsets, IBuffer<ulong> recordIds, IBuffer<byte> keys);
    }
}
