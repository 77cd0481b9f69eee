/*
 * Handles the receiving side of a volume image replication session, using a raw volume image
 * builder that the base session supplies. A sender first calls NegotiateMissingRecords with a
 * batch of block offsets, record ids and keys. The builder writes the keys and reports which
 * records it lacks, and the method packs those records to the front of the buffers. The sender
 * then calls TransferMissingRecords with data for those records, which the builder writes. Both
 * calls block until the builder's write task finishes.
 */
using System;
using System.Collections.Generic;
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

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    public class VolumeImageReplicationSession : VolumeImageReplicationSessionBase, IVolumeImageReplicationSession
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        #region Constructor
        public VolumeImageReplicationSession(
            IAgentsProvider agentsProvider,
            IEncryptionKeyService encryptionKeyService,
            IRepositoriesProvider repositoriesProvider,
            IVolumeImageBuilderFactory volumeImageBuilderFactory,
            Guid id,
            ReplicationMode replicationMode,
            StartVolumeImageReplicationSessionRequest request)
            : base(agentsProvider, encryptionKeyService, repositoriesProvider, volumeImageBuilderFactory, id, replicationMode, request)
        {
        }
        #endregion

        #region Protected Properties
        /// <summary>
        /// Casts the base builder, so the session needs the factory to have produced an
        /// IVolumeImageRawBuilder; any other builder type makes this getter throw
        /// InvalidCastException.
        /// </summary>
        protected IVolumeImageRawBuilder Builder
        {
            get { return (IVolumeImageRawBuilder)base.Builder; }
        }
        #endregion

        #region Public Interface
        public uint NegotiateMissingRecords(IBuffer<ulong> blockOffsets, IBuffer<ulong> recordIds, IBuffer<byte> keys, uint recordCount)
        {
            _logger.Trace("Negotiate missing records process in volume image replication session '{0}' has started.", Id);

            Tickle();

            var missingRecordIndices = new List<int>();

            // Blocks on the key write; the callback collects the index of each record the builder
            // reports as missing. These indices point into the batch as passed in.
            Builder.StartWriteKeys(keys, blockOffsets, null,
                (blockOffset, recordIndex, missingRecordIndex) => missingRecordIndices.Add(missingRecordIndex),
                recordCount).Wait();

            // Sorting ascending means, for distinct indices, each source index is at least its
            // destination, so the in-place copy below reads every entry before it can be
            // overwritten.
            missingRecordIndices.Sort();

            // Rebuild blockOffsets and recordIds buffers to contain only missing blocks,
            // rebuild keys buffer to align it with new ids
            for (uint i = 0; i < missingRecordIndices.Count; i++)
            {
                // Example: missing indices [3, 1] sort to [1, 3]; entry 1 moves to slot 0 and
                // entry 3 to slot 1, key bytes move by KeySize in step, and the method returns 2.
                int indexFrom = missingRecordIndices[(int)i];

                // blockOffsets rebuild
                blockOffsets.Block[blockOffsets.StartingOffset + i] = blockOffsets.Block[blockOffsets.StartingOffset + indexFrom];

                // recordIds rebuild
                recordIds.Block[recordIds.StartingOffset + i] = recordIds.Block[recordIds.StartingOffset + indexFrom];

                // keys rebuild
                keys.CopyTo(Builder.KeySize, (uint)indexFrom * Builder.KeySize, keys, i * Builder.KeySize);
            }

            Tickle();

            _logger.Trace("Negotiate missing records process in volume image replication session '{0}' has finished.", Id);

            // The count tells the caller how many leading entries of each buffer now describe
            // missing records; zero means nothing needs transferring.
            return (uint)missingRecordIndices.Count;
        }

        public void TransferMissingRecords(IBuffer<ulong> blockOffsets, IBuffer<RecordMetadata> metadata, IBuffer<byte> data, uint recordCount)
        {
            _logger.Trace("Transfer missing records process in volume image replication session '{0}' has started.", Id);

            Tickle();

            // Blocks until the builder has written all recordCount records from data at the given
            // block offsets with their metadata.
            Builder.StartWrite(data, blockOffsets, metadata, recordCount).Wait();

            Tickle();

            _logger.Trace("Transfer missing records process in volume image replication session '{0}' has finished.", Id);
        }
        #endregion

        #region IDisposable Overridden Implementation
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
        #endregion
    }
}
