/*
 * Runs the receiving side of volume image replication over streams. NegotiateMissingRecords
 * decodes the record list sent in recordsOnMaster, lets the session pick the missing records and
 * encodes them into missingRecordsOnSlave. TransferMissingRecords decodes raw record data and
 * hands it to the session. Stream encoding goes through readers and writers from the injected
 * factory, and scratch buffers are leased from the buffer service for a single call. Session
 * creation and completion are delegated to the session manager, and the O3E direct methods forward
 * straight to the session. Failures in negotiation, transfer and completion are rewrapped as
 * RemoteVolumeImageReplicationException, with the original kept as inner exception.
 */
using System;
using System.IO;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.VolumeImage;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    public class RemoteVolumeImagesReplicator : IRemoteVolumeImagesReplicator
    {
        private readonly IVolumeImageReplicationSessionManager _volumeImageReplicationSessionManager;
        private readonly IReplicatedRecordReaderWriterFactory _readerWriterFactory;
        private readonly IBufferService _bufferService;

        public RemoteVolumeImagesReplicator(IVolumeImageReplicationSessionManager volumeImageReplicationSessionManager, IReplicatedRecordReaderWriterFactory readerWriterFactory, IBufferService bufferService)
        {
            _volumeImageReplicationSessionManager = volumeImageReplicationSessionManager;
            _readerWriterFactory = readerWriterFactory;
            _bufferService = bufferService;
        }

        public void NegotiateMissingRecords(IVolumeImageReplicationSession session, Stream recordsOnMaster, Stream missingRecordsOnSlave)
        {
            try
            {
                // The reader, the writer and all three leased buffers are disposed on exit, even
                // when a step throws.
                using (IReplicatedRecordMetadataReader reader = _readerWriterFactory.CreateStreamMetadataReader(recordsOnMaster))
                using (IReplicatedRecordMetadataWriter writer = _readerWriterFactory.CreateStreamMetadataWriter(missingRecordsOnSlave))
                using (IBuffer<ulong> blockOffsets = _bufferService.GetRecordIdsBuffer(typeof(RemoteVolumeImagesReplicator)))
                using (IBuffer<ulong> recordIds = _bufferService.GetRecordIdsBuffer(typeof(RemoteVolumeImagesReplicator)))
                using (IBuffer<byte> keys = _bufferService.GetRecordDataBuffer(typeof(RemoteVolumeImagesReplicator)))
                {
                    // Decodes the stream into the three buffers and returns how many records it
                    // holds.
                    uint recordIdsReadAmount = reader.Read(blockOffsets, recordIds, keys);

                    // The session receives the decoded records and reports how many to send back;
                    // the writer then sends the first that many entries of these same three
                    // buffers.
                    uint recordIdsWrittenAmount = session.NegotiateMissingRecords(blockOffsets, recordIds, keys, recordIdsReadAmount);

                    writer.Write(blockOffsets, recordIds, keys, recordIdsWrittenAmount);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a short stream or an undersized buffer, surfaces as this
                // one exception type, with the cause kept as inner exception.
                throw new RemoteVolumeImageReplicationException(ReplicationLocalization.ReplicationFailedUnableToNegotiateData, ex);
            }
        }

        public void TransferMissingRecords(IVolumeImageReplicationSession session, Stream missingRawRecords)
        {
            try
            {
                using (IReplicatedRecordDataReader missingRawDataReader = _readerWriterFactory.CreateStreamDataReader(missingRawRecords))
                using (IBuffer<ulong> recordStartingBlockOffsets = _bufferService.GetRecordIdsBuffer(typeof(RemoteVolumeImagesReplicator)))
                using (IBuffer<RecordMetadata> recordsMetadata = _bufferService.GetRecordMetadataBuffer(typeof(RemoteVolumeImagesReplicator)))
                using (IBuffer<byte> recordsData = _bufferService.GetRecordDataBuffer(typeof(RemoteVolumeImagesReplicator)))
                {
                    // The returned count tells the session how many leading entries of the three
                    // buffers are valid.
                    uint missingRecordCount = missingRawDataReader.Read(recordStartingBlockOffsets, recordsMetadata, recordsData);

                    session.TransferMissingRecords(recordStartingBlockOffsets, recordsMetadata, recordsData, missingRecordCount);
                }
            }
            catch (Exception ex)
            {
                throw new RemoteVolumeImageReplicationException(ReplicationLocalization.ReplicationFailedUnableToProcessTransferredData, ex);
            }
        }

        public IVolumeImageReplicationSession CreateNew(StartVolumeImageReplicationSessionRequest request, ReplicationMode replicationMode)
        {
            return _volumeImageReplicationSessionManager.CreateNew(request, replicationMode);
        }

        public IO3EDirectVolumeImageReplicationSession CreateNewO3EDirect(StartO3EDirectVolumeImageReplicationSessionRequest request, ReplicationMode replicationMode)
        {
            return _volumeImageReplicationSessionManager.CreateNewO3EDirect(request, replicationMode);
        }

        public void EndVolumeImageReplicationSession(IVolumeImageReplicationSessionBase session, bool commit)
        {
            try
            {
                // commit is passed through unchanged, and a failure while completing is wrapped in
                // the same way as the stream operations above.
                _volumeImageReplicationSessionManager.CompleteSession(session, commit);
            }
            catch (Exception ex)
            {
                throw new RemoteVolumeImageReplicationException(ReplicationLocalization.ReplicationFailedSessionWasCompletedUnsuccessfully, ex);
            }
        }

        /// <summary>
        /// Unlike the calls above, this and the following O3E direct methods add no exception
        /// wrapping, so errors reach the caller in their original type.
        /// </summary>
        public void O3EDirectNegotiateData(IO3EDirectVolumeImageReplicationSession session, Stream requestFromMaster, Stream responseFromSlave)
        {
            session.O3EDirectNegotiateData(requestFromMaster, responseFromSlave);
        }

        public void SetSnapshotIndividualBitmap(IO3EDirectVolumeImageReplicationSession session, Stream bitmap)
        {
            session.SetSnapshotIndividualBitmap(bitmap);
        }

        public void SetSnapshotFileScid(IO3EDirectVolumeImageReplicationSession session, ulong scid)
        {
            session.SetSnapshotFileScid(scid);
        }

        public O3ERemoteSnapshotFileInfo GetRemoteSnapshotFileInfo(IO3EDirectVolumeImageReplicationSession session)
        {
            return session.GetRemoteSnapshotFileInfo();
        }

        public O3ERemoteConnectionDescription GetRepositoryConnectionDescription(IO3EDirectVolumeImageReplicationSession session)
        {
            return session.GetRepositoryConnectionDescription();
        }
    }
}
