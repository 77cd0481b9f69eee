/*
 * Contract for a replication session that moves volume image records in two steps over
 * caller-owned buffers: first negotiate which records the receiver is missing, then transfer the
 * metadata and data of those records.
 */
using System;
using Replay.Core.Implementation.Replication;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Core.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.VolumeImage;
using Replay.Logging;
using Replay.Core.Implementation.Replication.VolumeImage;

namespace Replay.Core.Implementation
{
    public interface IVolumeImageReplicationSession : IVolumeImageReplicationSessionBase
    {
        /// <summary>
        /// recordCount gives how many entries of the offset, id and key buffers take part; the
        /// result is a uint count from the negotiation.
        /// </summary>
        uint NegotiateMissingRecords(IBuffer<ulong> blockOffsets, IBuffer<ulong> recordIds, IBuffer<byte> keys, uint recordCount);
        /// <summary>
        /// recordCount gives how many records the offset, metadata and data buffers carry in this
        /// transfer.
        /// </summary>
        void TransferMissingRecords(IBuffer<ulong> blockOffsets, IBuffer<RecordMetadata> metadata, IBuffer<byte> data, uint recordCount);

    }
}
