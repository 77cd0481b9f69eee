/*
 * Declares a disposable writer that takes block offsets, record ids and key bytes with a uint
 * recordCount, matching the buffers IReplicatedRecordMetadataReader.Read fills.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Core.Contracts.Replication;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    public interface IReplicatedRecordMetadataWriter : IDisposable
    {
        void Write(IBuffer<ulong> blockOffsets, IBuffer<ulong> recordIds, IBuffer<byte> keys, uint recordCount);
    }
}
