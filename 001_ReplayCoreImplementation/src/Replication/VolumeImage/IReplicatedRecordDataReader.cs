/*
 * Declares a disposable reader that fills buffers of block offsets, record metadata and bytes and
 * returns a uint; its buffers match IReplicatedRecordDataWriter.Write.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Core.Contracts.Replication;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    public interface IReplicatedRecordDataReader : IDisposable
    {
        uint Read(IBuffer<ulong> blockOffsets, IBuffer<RecordMetadata> metadata, IBuffer<byte> data);
    }
}
